/*
 * Exposes a card printer and its smart card encoder to COM clients through a small set of calls
 * that open the printer, bring a card to an encoder, read a contactless serial number, and eject,
 * reject or close. OpenPrinter turns a Windows print queue name into USB device prefixes using the
 * registry, matches them against printers found by USB discovery, and opens a connection.
 * InsertCard then runs an encode job that holds the card at the encoder, polls its status, and for
 * contactless positions opens the PC/SC reader that GetContactlessSerialNumber later uses. The
 * connection, printer, reader library, slot names and held-card flag are static fields shared by
 * every instance in the process. OpenPrinter must succeed before the card calls do anything, and
 * ClosePrinter releases what it opened.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zebra.Sdk.Card.Job;
using Zebra.Sdk.Card.Printer;
using Zebra.Sdk.Card.Printer.Discovery;
using Zebra.Sdk.Card.Containers;
using Zebra.Sdk.Printer.Discovery;
using ZCSmartCardLib;

namespace lorroVio
{
    /// <summary>
    /// COM interface that lists the calls a COM client can make on the wrapper.
    /// </summary>
    [Guid("43D5F489-8DFF-4BDF-93AD-C33E16F12040")]
    [ComVisible(true)]
    public interface IPrinter
    {
        bool Verbose { get; set; }

        ZebraZCWrapper.PrinterRetcodes OpenPrinter(string printerName);
        ZebraZCWrapper.PrinterRetcodes InsertCard(ZebraZCWrapper.PrinterLocations position);
        void EjectCard();
        void RejectCard();
        string GetContactlessSerialNumber();
        void ClosePrinter();
    }

    /// <summary>
    /// COM-creatable implementation of the printer interface, registered under its ProgId.
    /// </summary>
    [Guid("FA0D8F82-314D-4924-B6FB-7D9B54CC809F")] // custom guid
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ProgId("lorroVio.ZebraZCWrapper")]
    public class ZebraZCWrapper : lorroVio.IPrinter
    {

        /// <summary>
        /// Printer connection and device objects are static, so every instance of the wrapper
        /// shares one open printer.
        /// </summary>
        private static Zebra.Sdk.Comm.Connection connection = null;
        private static ZebraPrinterZmotif cardPrinter = null;
        /// <summary>
        /// Reader library opened by ContactlessReaderOpen, or null when no contactless reader is
        /// active. CloseQuietly turns its RF field off and drops it.
        /// </summary>
        private static ReaderLib readerLib = null;
        /// <summary>
        /// Reader names chosen by ContactlessReaderOpen. They are not cleared between calls, so a
        /// slot found on an earlier call still counts on a later one.
        /// </summary>
        private static string cardSlot = string.Empty;
        private static string virtualSlot = string.Empty;
        /// <summary>
        /// True while an encode job holds a card at the encoder. It decides whether InsertCard
        /// resumes the job and whether RejectCard aborts or rejects.
        /// </summary>
        private static bool cardInEncoder = false;
        /// <summary>
        /// Id of the last smart card encode job started by InsertCard.
        /// </summary>
        private static int jobId = 0;
        /// <summary>
        /// Milliseconds a job may report a feeding card before PollJobStatus cancels it.
        /// </summary>
        private const int CARD_FEED_TIMEOUT = 10000;

        /// <summary>
        /// Turns on the console diagnostics. Reader errors in GetContactlessSerialNumber are
        /// printed even when this is off.
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Return codes for the COM calls. Each error value is (uint)int.MaxValue + 1 = 0x80000000
        /// plus a code, so the top bit is set. For example, RC_ERROR_GENERIC is 0x80000000 +
        /// 0x10010001 = 0x90010001, which is negative when read as a signed 32-bit value.
        /// </summary>
        public enum PrinterRetcodes : uint
        {
            RC_SUCCESS                      = 0
            , RC_ERROR_GENERIC              = (uint)int.MaxValue + 0x10010001 + 1
            , RC_ERROR_PRINTWRAP_CANT_FEED  = (uint)int.MaxValue + 0x10010D22 + 1
            , RC_ERROR_PRINTWRAP_CLOSED     = (uint)int.MaxValue + 0x10010D20 + 1
            , RC_ERROR_PRINTER_NOT_FOUND    = (uint)int.MaxValue + 0x10010D40 + 1
            , RC_ERROR_ENCODER_NOT_FOUND    = (uint)int.MaxValue + 0x10010F07 + 1
            , RC_ERROR_ENCODER_NOT_SUPPORTED= (uint)int.MaxValue + 0x10010F08 + 1
        };
        /// <summary>
        /// Card positions a caller can request. The last three members are plContactlessAntenna
        /// plus 1, 2 and 4, which gives 0x0401, 0x0402 and 0x0404. InsertCard compares positions
        /// with ==, so a value that combines several members matches none of the encoder positions
        /// and is handled as a resume.
        /// </summary>
        public enum PrinterLocations
        {
            plUnknown = 0x0000
            , plFrontSide = 0x0001
            , plBackSide = 0x0002
            , plAfterPageStart = 0x0010
            , plMagneticStripCoupler = 0x0100
            , plSmartcardCoupler = 0x0200
            , plContactlessAntenna = 0x0400
            , plRfid125KhzCoupler = plContactlessAntenna + 1
            , plMifareAntenna = plContactlessAntenna + 2
            , plDesfireAntenna = plContactlessAntenna + 4
        };

        /// <summary>
        /// Reader names listed by ContactlessReaderOpen, which GetContactlessSerialNumber then
        /// walks.
        /// </summary>
        private List<string> smartCardReaders;

        /// <summary>
        /// Builds the USB instance-path prefixes that identify the named print queue. If the queue
        /// has a DeviceInterfaceId, the prefixes come from that device's container. Otherwise they
        /// come from matching the queue's USB port number against the printer-class device
        /// interfaces. Every registry failure is rethrown as an Exception with a message, and
        /// OpenPrinter reports it as printer-not-found.
        /// </summary>
        private List<string> GetPrinterUsbPrefixes(string printerName)
        {
            Microsoft.Win32.RegistryKey registryPath;
            string deviceInterfaceId, containerId;
            List<string> usbPrefixes = new List<string>();

            // 1. Retrieve DeviceInterfaceId from Registry

            try
            {
                // If the key is missing, OpenSubKey gives null and the GetValue call throws. The
                // catch turns that into the message below.
                registryPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + printerName, false);
                deviceInterfaceId = registryPath.GetValue("DeviceInterfaceId", "").ToString();
                registryPath.Close();
            }
            catch
            {
                throw new Exception("GetPrinterUsbPrefixes: Unable to retrieve printer DeviceInterfaceId.");
            }

            // 2. DeviceInterfaceId is empty then locate the USB where printer is installed

            if (deviceInterfaceId.Length == 0)
            {
                // Fallback path: the queue has no DeviceInterfaceId, so the code finds the USB
                // port it is installed on.
                string pnpDataDeviceInstanceId = "", portName = "";
                int printerUsbPortNumber = 0, usbPortNumber = 0;

                try
                {
                    registryPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + printerName + "\\PnPData", false);
                    pnpDataDeviceInstanceId = registryPath.GetValue("DeviceInstanceId").ToString();
                    registryPath.Close();
                }
                catch
                {
                    throw new Exception("GetPrinterUsbPrefixes: Unable to retrieve PnpData values.");
                }

                if (pnpDataDeviceInstanceId.Length == 0)
                {
                    throw new Exception("GetPrinterUsbPrefixes: DeviceInstanceId in PnpData is empty or inexistent.");
                }

                try
                {
                    // The Device Parameters key of the PnP instance holds the port name, such as
                    // USB001.
                    registryPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + pnpDataDeviceInstanceId + "\\Device Parameters", false);
                    portName = registryPath.GetValue("PortName", "").ToString();
                    registryPath.Close();
                }
                catch
                {
                    throw new Exception("GetPrinterUsbPrefixes: Cannot retrieve PortName from DeviceInstanceId.");
                }

                if (portName.Length == 0)
                {
                    throw new Exception("GetPrinterUsbPrefixes: PortName in DeviceInstanceId is empty or inexistent.");
                }

                if (!portName.StartsWith("USB"))
                {
                    throw new Exception("GetPrinterUsbPrefixes: PortName in DeviceInstanceId doesn't begin with USB.");
                }

                // Drops the USB prefix and parses the digits, so USB001 gives port number 1.
                printerUsbPortNumber = int.Parse(portName.Substring(3));

                // 3. Use windows driver support to retrieve vendor and serial number for the printer.
                string deviceClassesRootPath = "SYSTEM\\CurrentControlSet\\Control\\DeviceClasses\\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
                string[] subKeys;

                try
                {
                    // Lists the device interfaces registered under the printer device-class key,
                    // one subkey each.
                    registryPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(deviceClassesRootPath, false);
                    subKeys = registryPath.GetSubKeyNames();
                    registryPath.Close();
                }
                catch
                {
                    throw new Exception("GetPrinterUsbPrefixes: Unable to retrieve devices from DeviceClasses.");
                }

                if (subKeys.Length == 0)
                {
                    throw new Exception("GetPrinterUsbPrefixes: No devices in DeviceClasses.");
                }

                // A failure on one subkey is swallowed, so a subkey with no Device Parameters is
                // simply skipped.
                foreach (var subKey in subKeys)
                {
                    if (subKey.StartsWith("##?#USB#"))
                    {
                        try
                        {
                            registryPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(deviceClassesRootPath + "\\" + subKey + "\\#\\Device Parameters");
                            // Only interfaces whose Base Name is USB update the port number that
                            // is compared with the printer's port.
                            if (registryPath.GetValue("Base Name", "").ToString() == "USB")
                            {
                                usbPortNumber = int.Parse(registryPath.GetValue("Port Number", 0).ToString());
                            }
                            registryPath.Close();
                            if (usbPortNumber == printerUsbPortNumber)
                            {
                                // Turns the subkey form ##?#USB#VID_x#SERIAL#{guid} into
                                // \\?\USB\VID_x\SERIAL\{guid}, then drops the first four
                                // characters to get USB\VID_x\SERIAL\{guid}.
                                usbPrefixes.Add(subKey.Replace("#", "\\").Substring(4));
                            }
                        }
                        catch
                        {
                            // block intentionally left empty
                        }
                    }
                }

                // The fallback returns here, and the list can be empty if no port matched.
                // GetPrinterUsbName then throws for an empty list.
                return usbPrefixes;
            }

            // Primary path: DeviceInterfaceId must have the \\?\ device path form before it can be
            // split into instance-path parts.
            if (!deviceInterfaceId.StartsWith("\\\\?\\"))
            {
                if (Verbose) System.Console.WriteLine("GetPrinterUsbPrefixes: deviceInterfaceId doesn't begin with \\\\?\\");
                throw new Exception("deviceInterfaceId doesn't begin with \\\\?\\");
            }

            // 3. DeviceInterfaceId is populated, use it to determine the driver vendor and serial number.

            string[] identifiers = deviceInterfaceId.Substring(4).Split('#');
            // For \\?\USB#VID_x#SERIAL#{guid}, the split after the first four characters gives
            // USB, VID_x and SERIAL, so this builds USB\VID_x\SERIAL.
            string registriesPath = identifiers[0] + "\\" + identifiers[1] + "\\" + identifiers[2];

            try
            {
                // The ContainerID groups every device node of the same physical printer, including
                // its other USB interfaces.
                registryPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + registriesPath, false);
                containerId = registryPath.GetValue("ContainerID").ToString();
                registryPath.Close();
            }
            catch
            {
                if (Verbose) System.Console.WriteLine("GetPrinterUsbPrefixes: Unable to retrieve ContainerID");
                throw new Exception("Unable to retrieve ContainerID");
            }

            try
            {
                // The value names under BaseContainers are the instance paths of the devices in
                // that container.
                registryPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\DeviceContainers\\" + containerId + "\\BaseContainers\\" + containerId, false);
                identifiers = registryPath.GetValueNames();
                foreach (var identifier in identifiers)
                {
                    if (identifier.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
                    {
                        // The trailing backslash makes the prefix end at a path-segment boundary.
                        // This stops USB\VID_x\SER1\ from matching a device whose serial is SER12.
                        usbPrefixes.Add(identifier + @"\");
                    }
                }
                registryPath.Close();
            }
            catch
            {
                if (Verbose) System.Console.WriteLine("GetPrinterUsbPrefixes: Unable to retrieve device from Container");
                throw new Exception("Unable to retrieve device from Container");
            }

            return usbPrefixes;
        }

        /// <summary>
        /// Returns the discovery string of the USB card printer whose instance path starts with one
        /// of the queue's prefixes, or an empty string when none matches.
        /// </summary>
        private string GetPrinterUsbName(string printerName)
        {
            string printerUsbName = "";
            string currentUsbId = "";

            List<string> usbPrefixes = GetPrinterUsbPrefixes(printerName);
            if (usbPrefixes.Count == 0)
            {
                throw new Exception("USB name prefix could not be found");
            }

            // USB discovery limited to card printers by the filter.
            DiscoveredUsbPrinter[] discoveredUsbPrinters = UsbDiscoverer.GetZebraUsbPrinters(new ZebraCardPrinterFilter());
            foreach (DiscoveredUsbPrinter dPrinter in discoveredUsbPrinters)
            {
                // Uppercases the device path and turns backslashes into # so that \\?\ and ##?#
                // forms are handled the same way.
                currentUsbId = dPrinter.ToString().ToUpper().Replace("\\", "#");
                if (currentUsbId.StartsWith("##?#"))
                {
                    // Removes ##?# and restores backslashes, so the id has the same
                    // USB\VID_x\SERIAL\... form as the prefixes.
                    currentUsbId = currentUsbId.Substring(4).Replace("#", "\\");
                    foreach (var usbPrefix in usbPrefixes)
                    {
                        if (currentUsbId.StartsWith(usbPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            printerUsbName = dPrinter.ToString();
                            // The break leaves only the prefix loop. If several discovered
                            // printers match, the last one wins.
                            break;
                        }
                    }
                }
            }

            // Returns the unmodified discovery string, because that is what the USB connection is
            // opened with.
            return printerUsbName;
        }

        /// <summary>
        /// Releases resources with every failure ignored, each step in its own try so one failure
        /// does not stop the rest. It always turns off the reader RF field. When onlyCoupler is
        /// false, it also destroys the printer object and closes the connection.
        /// </summary>
        private void CloseQuietly(bool onlyCoupler)
        {
            try
            {
                if (readerLib != null)
                {
                    // readerLib is cleared only when SetRFHF returns without throwing.
                    readerLib.SetRFHF(virtualSlot, false);
                    readerLib = null;
                }
            }
            catch
            {
            }
            if (!onlyCoupler)
            {
                try
                {
                    if (cardPrinter != null)
                    {
                        cardPrinter.Destroy();
                    }
                }
                catch
                {
                }
                try
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
                catch
                {
                }
                // The statics are cleared even if Destroy or Close threw, so a later InsertCard
                // reports the printer as closed.
                cardPrinter = null;
                connection = null;
            }
        }

        /// <summary>
        /// Picks a contactless encoder type from the printer's smart card configurations and sets
        /// the job to use it. It returns false when no listed type is present, and InsertCard maps
        /// that to RC_ERROR_ENCODER_NOT_SUPPORTED.
        /// </summary>
        private bool ConfigureContactlessJobSettings(ZebraCardPrinter zebraCardPrinter)
        {
            if (Verbose)
            {
                System.Console.Write("Available contactless smart card encoding types: ");
            }
            Dictionary<string, string> smartCardValues = zebraCardPrinter.GetSmartCardConfigurations();
            if (Verbose)
            {
                System.Console.WriteLine(string.Join(", ", smartCardValues.Keys));
            }

            string encoderType = "";

            // Preference order: mifare, then hf, then other, then contact_station. The first key
            // present wins.
            if (smartCardValues.ContainsKey("mifare"))
            {
                encoderType = "mifare";
            }
            else if (smartCardValues.ContainsKey("hf"))
            {
                encoderType = "hf";
            }
            else if (smartCardValues.ContainsKey("other"))
            {
                encoderType = "other";
            }
            else if (smartCardValues.ContainsKey("contact_station"))
            {
                encoderType = "contact_station";
            }
            if (!string.IsNullOrEmpty(encoderType))
            {
                if (Verbose)
                {
                    System.Console.WriteLine("Setting encoder type to: " + encoderType);
                }
                try
                {
                    // Sets the MIFARE contactless offset to 0 through a printer object made from
                    // the shared connection. Any failure is ignored so the job can still be set
                    // up.
                    ZebraPrinterZmotif zebraCardPrinterZmotif = ZebraCardPrinterFactory.GetZmotifPrinter(connection);
                    zebraCardPrinterZmotif.SettingsHelper.SetContactlessSmartCardOffset("MIFARE", 0);
                }
                catch
                {
                }
                zebraCardPrinter.SetJobSetting(ZebraCardJobSettingNames.SMART_CARD_CONTACTLESS, encoderType);
                // Hold destination for the card. EjectCard, RejectCard or a resuming InsertCard
                // later decide where the card goes.
                zebraCardPrinter.SetJobSetting(ZebraCardJobSettingNames.CARD_DESTINATION, "Hold");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the job to use the contact encoder when the printer lists a contact configuration.
        /// It returns false otherwise. Unlike the contactless version, it sets no card destination.
        /// </summary>
        private bool ConfigureSmartCardJobSettings(ZebraCardPrinter zebraCardPrinter)
        {
            if (Verbose)
            {
                System.Console.Write("Available smart card encoding types: ");
            }
            Dictionary<string, string> smartCardValues = zebraCardPrinter.GetSmartCardConfigurations();
            if (Verbose)
            {
                System.Console.WriteLine(string.Join(", ", smartCardValues.Keys));
            }

            string encoderType = "";

            if (smartCardValues.ContainsKey("contact"))
            {
                encoderType = "contact";
            }
            if (!string.IsNullOrEmpty(encoderType))
            {
                if (Verbose)
                {
                    System.Console.WriteLine("Setting encoder type to: " + encoderType);
                }
                zebraCardPrinter.SetJobSetting(ZebraCardJobSettingNames.SMART_CARD_CONTACT, "yes");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the PC/SC reader library and picks the card and virtual slots by reader name. It
        /// returns false when no Slot 0 reader exists, or, for an Elatec reader, when there is no
        /// Slot 5 reader or its RF field cannot be switched on. Any exception also gives false.
        /// </summary>
        private bool ContactlessReaderOpen()
        {
            bool connectionSuccessful = true;
            try
            {
                /* Connect to host */
                readerLib = new ReaderLib();

                /* Get the smart card readers attached to the host. */
                smartCardReaders = readerLib.GetSmartCardReaders();
                foreach (var reader in smartCardReaders)
                {
                    // When several readers match, the last matching name is kept.
                    if (reader.Contains("Slot 0"))
                    {
                        cardSlot = reader;
                    }
                    else if (reader.Contains("Slot 5"))
                    {
                        virtualSlot = reader;
                    }
                }

                if (String.IsNullOrEmpty(cardSlot))
                {
                    connectionSuccessful = false;
                }
                else if ((cardSlot.Contains("Elatec")) && (String.IsNullOrEmpty(virtualSlot)))
                {
                    // Elatec readers also need the virtual slot, which is used to switch the RF
                    // field.
                    connectionSuccessful = false;
                }
                else if ((cardSlot.Contains("Elatec")) && (!readerLib.SetRFHF(virtualSlot, true)))
                {
                    connectionSuccessful = false;
                }
            }
            catch
            {
                connectionSuccessful = false;
            }

            return connectionSuccessful;
        }

        /// <summary>
        /// Monitor and display job status until it has finished.
        /// The printer is polled repeatedly for a new job status until the job is done,
        /// the card is at an encode station, or the job failed.
        /// </summary>
        private JobStatusInfo PollJobStatus(int jobId, ZebraCardPrinter zebraCardPrinter)
        {
            // The loop ends when the job reports done_ok, when a card is at a contact or
            // contactless station, or when the job reports error or cancelled. After it cancels a
            // job itself, the loop keeps polling until the cancel shows in the status.
            JobStatusInfo eStatus;
            //Here we begin to wait for the card to be present. Timeout is reset for detection of 
            //failed card feed.
            bool waitingForCard = false;
            int tStartWaitingFed = Environment.TickCount;

            // poll the printer for the job status
            while (true)
            {
                eStatus = zebraCardPrinter.GetJobStatus(jobId);

                //Initialize timeout if we haven't started waiting
                if (!waitingForCard)
                {
                    // The start time is reset on every poll until a feeding status is seen. The
                    // timeout therefore measures continuous feeding time: if feeding first appears
                    // at tick T, the job is cancelled on the first poll after T + 10000 that still
                    // shows feeding and in_progress.
                    tStartWaitingFed = Environment.TickCount;
                }

                //Update whether or not we are waiting for a card
                waitingForCard = eStatus.CardPosition.Contains("feeding");

                // if verbose, print out the information to stdout
                string szDesAlarm = "";
                string szDesError = "";
                if (eStatus.AlarmInfo.Value > 0)
                    szDesAlarm = " (" + eStatus.AlarmInfo.Description + ")";

                if (eStatus.ErrorInfo.Value > 0)
                    szDesError = " (" + eStatus.ErrorInfo.Description + ")";

                if (Verbose)
                    System.Console.WriteLine(string.Format("Job {0}: status:{1}, position:{2}, contact:{3}, ",
                          jobId, eStatus.PrintStatus, eStatus.CardPosition, eStatus.ContactSmartCardStatus)
                              + string.Format("contactless:{0}, alarm:{1}{2}, error:{3}{4}",
                              eStatus.ContactlessSmartCardStatus, eStatus.AlarmInfo.Value, szDesAlarm, eStatus.ErrorInfo.Value, szDesError));

                // if the job is complete, we're done, exit the loop
                if (eStatus.PrintStatus.Contains("done_ok"))
                {
                    break;
                }

                // if the job has a smart card stopped at an encode station, we're done, exit the loop
                if (eStatus.ContactSmartCardStatus.Contains("at_station") || eStatus.ContactlessSmartCardStatus.Contains("at_station"))
                {
                    break;
                }

                // if there was an error or the job was cancelled, exit the loop
                if (eStatus.PrintStatus.Contains("error") || eStatus.PrintStatus.Contains("cancelled"))
                {
                    if (Verbose)
                    {
                        System.Console.WriteLine("The job encountered an error [" + eStatus.ErrorInfo.Description + "] and was cancelled.");
                    }
                    break;
                }

                // check if there was an error, and if so, cancel the job
                if (eStatus.ErrorInfo.Value > 0)
                {
                    if (Verbose)
                    {
                        System.Console.WriteLine("The job encountered an error [" + eStatus.ErrorInfo.Description + "] and was cancelled.");
                    }
                    // Cancel does not leave the loop. The next poll normally shows cancelled and
                    // exits through the check above.
                    zebraCardPrinter.Cancel(jobId);
                }
                else
                {
                    // Check if we are stuck waiting when we should be waiting for a card and then cancel the job
                    if (eStatus.PrintStatus.Contains("in_progress") & waitingForCard)
                    {
                        // unchecked subtraction gives the correct elapsed time even when
                        // Environment.TickCount wraps from int.MaxValue to negative values.
                        if (unchecked(Environment.TickCount - tStartWaitingFed) > CARD_FEED_TIMEOUT)
                        {
                            if (Verbose)
                            {
                                System.Console.WriteLine("The job timed out waiting for a card and was cancelled.");
                            }
                            zebraCardPrinter.Cancel(jobId);
                        }
                    }
                }

                // delay before we check again
                System.Threading.Thread.Sleep(1000);
            }

            // The last status is returned so InsertCard can check its error value and print
            // status.
            return eStatus;
        }

        /// <summary>
        /// Resolves the print queue to its USB printer and opens a connection into the shared
        /// static fields. Discovery failures and no match give RC_ERROR_PRINTER_NOT_FOUND, and
        /// failures while connecting give RC_ERROR_GENERIC.
        /// </summary>
        public PrinterRetcodes OpenPrinter(string printerName)
        {
            PrinterRetcodes rvalue = PrinterRetcodes.RC_SUCCESS;
            string usbPrinterName;

            try
            {
                usbPrinterName = GetPrinterUsbName(printerName);
            }
            catch (Exception ex)
            {
                if (Verbose)
                {
                    System.Console.WriteLine("Error discovering local printers: " + ex.Message);
                }
                return PrinterRetcodes.RC_ERROR_PRINTER_NOT_FOUND;
            }

            if (usbPrinterName.Length == 0)
            {
                return PrinterRetcodes.RC_ERROR_PRINTER_NOT_FOUND;
            }

            if (Verbose)
            {
                System.Console.WriteLine("Zebra printer is \"" + usbPrinterName + "\"");
            }
            try
            {
                connection = new Zebra.Sdk.Comm.UsbConnection(usbPrinterName);
                connection.Open();

                // From here on, InsertCard, EjectCard and RejectCard act on this printer.
                cardPrinter = ZebraCardPrinterFactory.GetZmotifPrinter(connection);
            }
            catch
            {
                rvalue = PrinterRetcodes.RC_ERROR_GENERIC;
            }

            return rvalue;
        }

        /// <summary>
        /// For encoder positions it starts a one-card encode job and waits until the card reaches
        /// the station. Every other position resumes a held job. RC_SUCCESS on an encoder position
        /// means the card is held at the encoder and, for contactless positions, a reader is open.
        /// </summary>
        public PrinterRetcodes InsertCard(PrinterLocations position)
        {
            PrinterRetcodes rvalue = PrinterRetcodes.RC_SUCCESS;

            // Without a successful OpenPrinter, every position gives RC_ERROR_PRINTWRAP_CLOSED.
            if (cardPrinter == null)
            {
                rvalue = PrinterRetcodes.RC_ERROR_PRINTWRAP_CLOSED;
            }
            else if (position == PrinterLocations.plSmartcardCoupler || position == PrinterLocations.plContactlessAntenna || position == PrinterLocations.plRfid125KhzCoupler || position == PrinterLocations.plMifareAntenna || position == PrinterLocations.plDesfireAntenna)
            {
                /* Printer command: Contactless smart card encoding */
                if (!cardPrinter.HasSmartCardEncoder())
                {
                    rvalue = PrinterRetcodes.RC_ERROR_ENCODER_NOT_FOUND;
                }
                else
                {
                    // plSmartcardCoupler uses the contact settings. The contactless antenna
                    // positions use the contactless settings.
                    if (!(position == PrinterLocations.plSmartcardCoupler ? ConfigureSmartCardJobSettings(cardPrinter) : ConfigureContactlessJobSettings(cardPrinter)))
                    {
                        rvalue = PrinterRetcodes.RC_ERROR_ENCODER_NOT_SUPPORTED;
                    }
                    else
                    {
                        // Starts an encode job for one card. A job id of 0 is treated as failure.
                        jobId = cardPrinter.SmartCardEncode(1);
                        if (jobId == 0)
                        {
                            rvalue = PrinterRetcodes.RC_ERROR_GENERIC;
                        }
                        else
                        {
                            JobStatusInfo jobStatus = PollJobStatus(jobId, cardPrinter);
                            // A job that exited on done_ok without an error is also counted as a
                            // held card.
                            if (jobStatus.ErrorInfo.Value != 0 || jobStatus.PrintStatus.Contains("cancelled"))
                            {
                                rvalue = PrinterRetcodes.RC_ERROR_PRINTWRAP_CANT_FEED;
                            }
                            else
                            {
                                // The flag is set before the reader is opened, so if the reader
                                // fails, RejectCard still aborts the held job.
                                cardInEncoder = true;
                                if (position != PrinterLocations.plSmartcardCoupler && !ContactlessReaderOpen())
                                {
                                    rvalue = PrinterRetcodes.RC_ERROR_ENCODER_NOT_SUPPORTED;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                /* Printer command: Resume job processing */
                if (cardInEncoder)
                {
                    // Resume lets the held job finish. Without a held card, other positions do
                    // nothing and return RC_SUCCESS.
                    cardPrinter.Resume();
                    cardInEncoder = false;
                }
            }

            return rvalue;
        }

        /// <summary>
        /// Ejects through the printer if one is open and always clears the held-card flag.
        /// </summary>
        public void EjectCard()
        {
            if (cardPrinter != null)
            {
                cardPrinter.EjectCard();
            }
            cardInEncoder = false;
        }
        /// <summary>
        /// Aborts the job while a card is held at the encoder, otherwise asks the printer to
        /// reject. The held-card flag is cleared either way.
        /// </summary>
        public void RejectCard()
        {
            if (cardPrinter != null)
            {
                if (cardInEncoder)
                {
                    cardPrinter.Abort(true);
                }
                else
                {
                    cardPrinter.Reject();
                }
            }
            cardInEncoder = false;
        }
        /// <summary>
        /// Reads a contactless card serial number through the readers listed when InsertCard opened
        /// the reader. It returns an empty string when no printer or reader is open, or when every
        /// reader fails.
        /// </summary>
        public string GetContactlessSerialNumber()
        {
            string rvalue = "";

            if (cardPrinter != null)
            {
                /* Create a new instance the SmartCardLib class */
                SmartCardLib smartCardLib = null;

                if (readerLib != null)
                {
                    smartCardLib = new SmartCardLib();

                    foreach (var reader in smartCardReaders)
                    {
                        // Once a reader has produced a serial number, the remaining readers are
                        // skipped.
                        if (rvalue.Length == 0)
                        {
                            try
                            {
                                byte[] ATR;

                                /* Connect to a card on a reader using winscard */
                                smartCardLib.Contactless.CardConnect(reader, out ATR);

                                /* Send a command to the card */
                                byte[] cmd = { 0xff, 0xca, 0x00, 0x00, 0x00 };
                                byte[] response;
                                // Sends a fixed command to the connected card and takes its
                                // response bytes.
                                smartCardLib.Contactless.CardTransmitAndReceive(cmd, out response);

                                /* output the response received form the card */
                                string serNr = "";
                                foreach (byte b in response)
                                {
                                    // Each byte is put in front of the string, so the bytes come
                                    // out in reverse order as hex. For example, response { 0x01,
                                    // 0x02, 0x03 } gives 030201.
                                    serNr = string.Format("{0:X2}", b) + serNr;
                                }

                                /* Disconnect from card */
                                smartCardLib.Contactless.CardDisconnect();

                                rvalue = serNr.Trim();
                            }
                            catch (Exception e)
                            {
                                // A reader error is printed and the next reader is tried.
                                System.Console.WriteLine("Reader: ''" + reader + "'', error: " + e.Message);
                            }
                        }
                    }
                }
            }

            return rvalue;
        }
        /// <summary>
        /// Full close: turns off the reader RF field, destroys the printer object and closes the
        /// USB connection.
        /// </summary>
        public void ClosePrinter()
        {
            CloseQuietly(false);
        }

    }
}
