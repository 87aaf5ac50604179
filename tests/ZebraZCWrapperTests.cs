using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;
using static lorroVio.ZebraZCWrapper.PrinterLocations;
using static lorroVio.ZebraZCWrapper.PrinterRetcodes;

// The wrapper keeps its printer in static fields and the stand-ins read the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lorroVio.Tests
{
    public class ZebraZCWrapperTests : IDisposable
    {
        // Printers of the registry snapshot in stubs/registry: one found by its DeviceInterfaceId,
        // one by its PnPData port and DeviceClasses.
        private const string ZC300 = "Zebra ZC300 USB Card Printer";
        private const string ZC350 = "Zebra ZC350 USB Card Printer";
        private const string ZC300_PATH = @"\\?\usb#vid_0a5f&pid_0171#c3j193500123#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";
        private const string ZC350_PATH = @"\\?\usb#vid_0a5f&pid_0173#c4j204100456#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";

        private readonly ZebraZCWrapper printer = new ZebraZCWrapper();
        private readonly TextWriter standardOutput = Console.Out;
        private readonly StringWriter output = new StringWriter();

        static ZebraZCWrapperTests()
        {
            // A static constructor runs once, before the first test instance is built, so every
            // test reads the printer names from the same snapshot that Mono's file-based registry
            // is pointed at.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", SnapshotPath());
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time with the path of this source file, so the
        /// snapshot is found beside the sources and not beside the build output.
        /// </summary>
        private static string SnapshotPath([CallerFilePath] string testFile = "")
        {
            return Path.Combine(Path.GetDirectoryName(testFile), "..", "stubs", "registry");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so these variables are reset before every
        /// test, undoing whatever the previous test changed.
        /// </summary>
        public ZebraZCWrapperTests()
        {
            Environment.SetEnvironmentVariable("ZEBRA_USB_PRINTERS", ZC300_PATH + ";" + ZC350_PATH);
            Environment.SetEnvironmentVariable("ZEBRA_ENCODERS", "mifare,contact");
            // With one card, a second feed within the same test finds the feeder empty; a test
            // that needs two feeds raises this to 2.
            Environment.SetEnvironmentVariable("ZEBRA_CARDS", "1");
            Environment.SetEnvironmentVariable("ZC_READERS", "Elatec TWN4 Slot 0;Elatec TWN4 Slot 5");
            Environment.SetEnvironmentVariable("ZC_CARD_UID", "04A1B2C3");
            Console.SetOut(output);
        }

        public void Dispose()
        {
            printer.ClosePrinter();
            Console.SetOut(standardOutput);
        }

        [Fact]
        public void OpenPrinter_FindsEachPrinterOfTheRegistry()
        {
            // Verbose is needed here because the "Zebra printer is" lines are asserted.
            printer.Verbose = true;
            Assert.Equal(RC_SUCCESS, printer.OpenPrinter(ZC300));
            printer.ClosePrinter();
            Assert.Equal(RC_SUCCESS, printer.OpenPrinter(ZC350));
            Assert.Contains("Zebra printer is \"" + ZC300_PATH + "\"\n", output.ToString());
            Assert.Contains("Zebra printer is \"" + ZC350_PATH + "\"\n", output.ToString());
        }

        [Fact]
        public void InsertCard_AtContactlessAntenna_ReadsSerialNumber()
        {
            printer.Verbose = true;
            printer.OpenPrinter(ZC300);
            Assert.Equal(RC_SUCCESS, printer.InsertCard(plContactlessAntenna));
            Assert.Equal("C3B2A104", printer.GetContactlessSerialNumber());
            Assert.Contains("Setting encoder type to: mifare\n", output.ToString());
            Assert.Contains("Printer: card of job 1 fed to the contactless station", output.ToString());
        }

        [Fact]
        public void InsertCard_AtFrontSide_ResumesCardInEncoder()
        {
            printer.OpenPrinter(ZC300);
            printer.InsertCard(plContactlessAntenna);
            Assert.Equal(RC_SUCCESS, printer.InsertCard(plFrontSide));
            Assert.Contains("Printer: card of job 1 resumed and held", output.ToString());
        }

        [Fact]
        public void InsertCard_AtSmartcardCoupler_HoldsCardAtContactStation()
        {
            printer.OpenPrinter(ZC300);
            Assert.Equal(RC_SUCCESS, printer.InsertCard(plSmartcardCoupler));
            printer.InsertCard(plFrontSide);
            Environment.SetEnvironmentVariable("ZEBRA_ENCODERS", "mifare,hf");
            // The feeder is already empty at this point, so getting ENCODER_NOT_SUPPORTED rather
            // than a feed error shows the encoder check comes before any feed.
            Assert.Equal(RC_ERROR_ENCODER_NOT_SUPPORTED, printer.InsertCard(plSmartcardCoupler));
            // A card fed to the contact station is ejected on resume rather than held.
            Assert.Contains("Printer: card of job 1 fed to the contact station\nPrinter: card of job 1 resumed and ejected\n", output.ToString());
        }

        [Fact]
        public void EjectCard_EjectsCard()
        {
            printer.OpenPrinter(ZC300);
            printer.InsertCard(plContactlessAntenna);
            printer.EjectCard();
            Assert.Contains("Printer: card of job 1 ejected", output.ToString());
        }

        [Fact]
        public void RejectCard_AbortsInEncoderElseRejects()
        {
            Environment.SetEnvironmentVariable("ZEBRA_CARDS", "2");
            printer.OpenPrinter(ZC300);
            printer.InsertCard(plContactlessAntenna);
            printer.RejectCard();
            printer.InsertCard(plContactlessAntenna);
            printer.InsertCard(plFrontSide);
            printer.RejectCard();
            // Job 1's card is still in the encoder, so rejecting it goes through Abort; job 2's
            // card has been resumed to hold, so it goes through Reject.
            Assert.Contains("Printer: card of job 1 aborted and rejected", output.ToString());
            Assert.Contains("Printer: card of job 2 rejected", output.ToString());
        }

        [Fact]
        public void ClosePrinter_ReleasesPrinterAndReader()
        {
            printer.OpenPrinter(ZC300);
            printer.InsertCard(plContactlessAntenna);
            printer.ClosePrinter();
            printer.EjectCard();
            printer.RejectCard();
            Assert.Equal(RC_ERROR_PRINTWRAP_CLOSED, printer.InsertCard(plContactlessAntenna));
            // The RF field of the second reader slot is switched off before the printer is
            // released.
            Assert.Contains("Reader: RF field off (Elatec TWN4 Slot 5)\nPrinter: released\n", output.ToString());
        }

        [Fact]
        public void OpenPrinter_UnknownOrDetached_IsNotFoundAndLeavesItClosed()
        {
            Assert.Equal(RC_ERROR_PRINTER_NOT_FOUND, printer.OpenPrinter("Zebra ZC100 Card Printer"));
            Environment.SetEnvironmentVariable("ZEBRA_USB_PRINTERS", ZC300_PATH);
            // ZC350 is in the registry but its path is no longer attached, so the open fails just
            // as it does for a name that is unknown.
            Assert.Equal(RC_ERROR_PRINTER_NOT_FOUND, printer.OpenPrinter(ZC350));
            // A failed open leaves no printer behind, so the next call answers as if closed.
            Assert.Equal(RC_ERROR_PRINTWRAP_CLOSED, printer.InsertCard(plContactlessAntenna));
        }

        [Fact]
        public void InsertCard_AtContactlessAntenna_AnswersEncoderAndFeedErrors()
        {
            printer.OpenPrinter(ZC300);
            Environment.SetEnvironmentVariable("ZEBRA_ENCODERS", "");
            Assert.Equal(RC_ERROR_ENCODER_NOT_FOUND, printer.InsertCard(plContactlessAntenna));
            Environment.SetEnvironmentVariable("ZEBRA_ENCODERS", "contact");
            Assert.Equal(RC_ERROR_ENCODER_NOT_SUPPORTED, printer.InsertCard(plContactlessAntenna));
            Environment.SetEnvironmentVariable("ZEBRA_ENCODERS", "hf");
            Environment.SetEnvironmentVariable("ZC_READERS", "ACS ACR1252 PICC");
            Assert.Equal(RC_ERROR_ENCODER_NOT_SUPPORTED, printer.InsertCard(plContactlessAntenna));
            printer.InsertCard(plFrontSide);
            Assert.Equal(RC_ERROR_PRINTWRAP_CANT_FEED, printer.InsertCard(plContactlessAntenna));
        }

        [Fact]
        public void GetContactlessSerialNumber_NoCardInField_IsEmpty()
        {
            Environment.SetEnvironmentVariable("ZC_CARD_UID", "");
            printer.OpenPrinter(ZC300);
            printer.InsertCard(plContactlessAntenna);
            Assert.Equal("", printer.GetContactlessSerialNumber());
        }
    }
}
