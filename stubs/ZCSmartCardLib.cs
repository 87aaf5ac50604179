// Stand-in for Zebra's ZCSmartCardLib and the printer's smart card reader and card, with only the
// members that src/main.cs calls. The simulated device is set by environment variables:
// ZC_READERS (the reader names, ';' between them) and ZC_CARD_UID (the UID of the card in the field,
// hex, in the order the card sends it; none for no card).
using System;
using System.Collections.Generic;

namespace ZCSmartCardLib
{
    public class ReaderLib
    {
        public List<string> GetSmartCardReaders()
        {
            return new List<string>((Environment.GetEnvironmentVariable("ZC_READERS") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public bool SetRFHF(string readerName, bool on)
        {
            if (!GetSmartCardReaders().Contains(readerName))
            {
                return false;
            }
            System.Console.WriteLine("Reader: RF field " + (on ? "on" : "off") + " (" + readerName + ")");
            return true;
        }
    }

    public class SmartCardLib
    {
        public SmartCardLib()
        {
            Contactless = new ContactlessCard();
        }

        public ContactlessCard Contactless { get; private set; }
    }

    public class ContactlessCard
    {
        private byte[] uid = null;

        public void CardConnect(string readerName, out byte[] ATR)
        {
            string uidHex = Environment.GetEnvironmentVariable("ZC_CARD_UID") ?? "";
            if (!new ReaderLib().GetSmartCardReaders().Contains(readerName) || uidHex.Length == 0)
            {
                throw new Exception("No card in the field of " + readerName);
            }
            uid = new byte[uidHex.Length / 2];
            for (int i = 0; i < uid.Length; i++)
            {
                uid[i] = Convert.ToByte(uidHex.Substring(2 * i, 2), 16);
            }
            ATR = new byte[] { 0x3B, 0x80, 0x80, 0x01, 0x01 };
        }

        public void CardTransmitAndReceive(byte[] command, out byte[] response)
        {
            if (uid == null)
            {
                throw new Exception("Not connected to a card");
            }
            if (BitConverter.ToString(command) != "FF-CA-00-00-00")
            {
                throw new Exception("Command not supported by the card");
            }
            response = (byte[])uid.Clone();
        }

        public void CardDisconnect()
        {
            uid = null;
        }
    }
}
