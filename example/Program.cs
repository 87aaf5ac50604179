namespace lorroVio.Example
{
    // Does what a COM client of lorroVio.ZebraZCWrapper does: reads the serial number of the card
    // moved to the contactless antenna of the printer named on the command line.
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPrinter printer = new ZebraZCWrapper();
            printer.Verbose = true;
            // The printer name must be the first argument; with none, args[0] throws
            // IndexOutOfRangeException.
            System.Console.WriteLine("OpenPrinter: " + printer.OpenPrinter(args[0]));
            System.Console.WriteLine("InsertCard(plContactlessAntenna): " + printer.InsertCard(ZebraZCWrapper.PrinterLocations.plContactlessAntenna));
            System.Console.WriteLine("GetContactlessSerialNumber: " + printer.GetContactlessSerialNumber());
            // This resumes the card held at the encoder rather than feeding a new one.
            System.Console.WriteLine("InsertCard(plFrontSide): " + printer.InsertCard(ZebraZCWrapper.PrinterLocations.plFrontSide));
            printer.ClosePrinter();
            System.Console.WriteLine("ClosePrinter done");
        }
    }
}
