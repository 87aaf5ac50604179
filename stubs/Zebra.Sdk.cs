// Stand-in for Zebra's card printer SDK (Zebra.Sdk.*) and the ZC-series card printer behind it,
// with only the members that src/main.cs calls. The simulated device is set by environment variables:
// ZEBRA_USB_PRINTERS (attached device paths, ';' between them), ZEBRA_ENCODERS (smart card encoder
// types, ',' between them) and ZEBRA_CARDS (the number of cards in the feeder).
using System;
using System.Collections.Generic;
using Zebra.Sdk.Card.Containers;
using Zebra.Sdk.Card.Job;
using Zebra.Sdk.Comm;

namespace Zebra.Sdk.Comm
{
    public class Connection
    {
        internal bool IsOpen { get; set; }

        public virtual void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }
    }

    public class UsbConnection : Connection
    {
        private readonly string devicePath;

        public UsbConnection(string devicePath)
        {
            this.devicePath = devicePath;
        }

        public override void Open()
        {
            if (!Zebra.Sdk.Printer.Discovery.UsbDiscoverer.AttachedPaths().Exists(path => path.Equals(devicePath, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception("Could not open connection to " + devicePath + ": not attached");
            }
            base.Open();
        }
    }
}

namespace Zebra.Sdk.Card.Printer.Discovery
{
    public class ZebraCardPrinterFilter
    {
    }
}

namespace Zebra.Sdk.Printer.Discovery
{
    public class DiscoveredUsbPrinter
    {
        private readonly string devicePath;

        internal DiscoveredUsbPrinter(string devicePath)
        {
            this.devicePath = devicePath;
        }

        public override string ToString()
        {
            return devicePath;
        }
    }

    public static class UsbDiscoverer
    {
        internal static List<string> AttachedPaths()
        {
            return new List<string>((Environment.GetEnvironmentVariable("ZEBRA_USB_PRINTERS") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// The filter is ignored here and every path in ZEBRA_USB_PRINTERS is returned as a
        /// printer, whereas the SDK method returns only the discovered USB printers that the filter
        /// accepts, which for this filter means Zebra card printers.
        /// </summary>
        public static DiscoveredUsbPrinter[] GetZebraUsbPrinters(Zebra.Sdk.Card.Printer.Discovery.ZebraCardPrinterFilter filter)
        {
            return AttachedPaths().ConvertAll(path => new DiscoveredUsbPrinter(path)).ToArray();
        }
    }
}

namespace Zebra.Sdk.Card.Job
{
    public static class ZebraCardJobSettingNames
    {
        public const string SMART_CARD_CONTACTLESS = "smart_card.contactless";
        public const string SMART_CARD_CONTACT = "smart_card.contact";
        public const string CARD_DESTINATION = "card.destination";
    }
}

namespace Zebra.Sdk.Card.Containers
{
    public class AlarmInfo
    {
        public int Value { get; set; }
        public string Description { get; set; } = "";
    }

    public class ErrorInfo
    {
        public int Value { get; set; }
        public string Description { get; set; } = "";
    }

    public class JobStatusInfo
    {
        public string PrintStatus { get; set; } = "";
        public string CardPosition { get; set; } = "";
        public string ContactSmartCardStatus { get; set; } = "";
        public string ContactlessSmartCardStatus { get; set; } = "";
        public AlarmInfo AlarmInfo { get; set; } = new AlarmInfo();
        public ErrorInfo ErrorInfo { get; set; } = new ErrorInfo();
    }
}

namespace Zebra.Sdk.Card.Printer
{
    public static class ZebraCardPrinterFactory
    {
        public static ZebraPrinterZmotif GetZmotifPrinter(Connection connection)
        {
            if (!connection.IsOpen)
            {
                throw new Exception("Connection is not open");
            }
            return new ZebraPrinterZmotif(connection);
        }
    }

    public class ZebraCardPrinter
    {
        private readonly Connection connection;
        private readonly Dictionary<string, string> jobSettings = new Dictionary<string, string>();
        private readonly List<JobStatusInfo> jobs = new List<JobStatusInfo>();
        private int cardsInFeeder = 0;
        private int cardJobId = 0; // the job whose card is in the printer, 0 for none
        private bool holdCard = false;
        private bool destroyed = false;

        internal ZebraCardPrinter(Connection connection)
        {
            this.connection = connection;
            int.TryParse(Environment.GetEnvironmentVariable("ZEBRA_CARDS"), out cardsInFeeder);
        }

        internal void CheckAnswers()
        {
            if (destroyed || !connection.IsOpen)
            {
                throw new Exception("The printer does not answer: connection closed");
            }
        }

        public Dictionary<string, string> GetSmartCardConfigurations()
        {
            CheckAnswers();
            Dictionary<string, string> configurations = new Dictionary<string, string>();
            foreach (string encoderType in (Environment.GetEnvironmentVariable("ZEBRA_ENCODERS") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                configurations[encoderType.Trim()] = "yes";
            }
            return configurations;
        }

        public void SetJobSetting(string name, string value)
        {
            CheckAnswers();
            jobSettings[name] = value;
        }

        public bool HasSmartCardEncoder()
        {
            return GetSmartCardConfigurations().Count > 0;
        }

        public int SmartCardEncode(int quantity)
        {
            CheckAnswers();
            JobStatusInfo job = new JobStatusInfo();
            jobs.Add(job);
            string station = jobSettings.ContainsKey(ZebraCardJobSettingNames.SMART_CARD_CONTACTLESS) ? "contactless" : "contact";
            string destination;
            holdCard = jobSettings.TryGetValue(ZebraCardJobSettingNames.CARD_DESTINATION, out destination) && destination == "Hold";
            jobSettings.Clear();
            if (cardsInFeeder == 0)
            {
                job.PrintStatus = "in_progress";
                job.CardPosition = "feeding";
                job.AlarmInfo = new AlarmInfo { Value = 4011, Description = "Out of cards" };
                System.Console.WriteLine("Printer: job " + jobs.Count + " waits for a card: out of cards");
                return jobs.Count;
            }
            cardsInFeeder--;
            cardJobId = jobs.Count;
            job.PrintStatus = "in_progress";
            job.CardPosition = "encoder";
            if (station == "contactless")
            {
                job.ContactlessSmartCardStatus = "at_station";
            }
            else
            {
                job.ContactSmartCardStatus = "at_station";
            }
            System.Console.WriteLine("Printer: card of job " + cardJobId + " fed to the " + station + " station");
            return cardJobId;
        }

        public JobStatusInfo GetJobStatus(int jobId)
        {
            CheckAnswers();
            return jobs[jobId - 1];
        }

        private void MoveCard(string action, string printStatus, string cardPosition)
        {
            CheckAnswers();
            if (cardJobId == 0)
            {
                return;
            }
            JobStatusInfo job = jobs[cardJobId - 1];
            if (job.PrintStatus == "in_progress")
            {
                job.PrintStatus = printStatus;
            }
            job.CardPosition = cardPosition;
            job.ContactSmartCardStatus = job.ContactlessSmartCardStatus = "";
            System.Console.WriteLine("Printer: card of job " + cardJobId + " " + action);
            if (cardPosition != "hold")
            {
                cardJobId = 0;
            }
        }

        public void Cancel(int jobId)
        {
            CheckAnswers();
            JobStatusInfo job = jobs[jobId - 1];
            if (job.CardPosition == "feeding")
            {
                job.PrintStatus = "cancelled";
                System.Console.WriteLine("Printer: job " + jobId + " cancelled");
            }
            else if (job.PrintStatus == "in_progress") // only the job of the card at a station
            {
                MoveCard("cancelled and rejected", "cancelled", "reject");
            }
        }

        public void Resume()
        {
            CheckAnswers();
            if (cardJobId != 0 && jobs[cardJobId - 1].PrintStatus == "in_progress")
            {
                MoveCard(holdCard ? "resumed and held" : "resumed and ejected", "done_ok", holdCard ? "hold" : "out");
            }
        }

        public void EjectCard()
        {
            MoveCard("ejected", "cancelled", "out");
        }

        public void Reject()
        {
            MoveCard("rejected", "cancelled", "reject");
        }

        public void Abort(bool rejectCard)
        {
            MoveCard("aborted and rejected", "cancelled", "reject");
        }

        public void Destroy()
        {
            CheckAnswers();
            destroyed = true;
            System.Console.WriteLine("Printer: released");
        }
    }

    public class ZebraPrinterZmotif : ZebraCardPrinter
    {
        internal ZebraPrinterZmotif(Connection connection) : base(connection)
        {
            SettingsHelper = new ZmotifSettingsHelper(this);
        }

        public ZmotifSettingsHelper SettingsHelper { get; private set; }
    }

    public class ZmotifSettingsHelper
    {
        private readonly ZebraCardPrinter printer;

        internal ZmotifSettingsHelper(ZebraCardPrinter printer)
        {
            this.printer = printer;
        }

        public void SetContactlessSmartCardOffset(string cardType, int offset)
        {
            printer.CheckAnswers(); // the simulated encoder reads at any offset
        }
    }
}
