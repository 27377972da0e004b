// Stand-in for the station's RFID card reader on its own serial line (the far end of the socat line whose near end is
// COM2, 9600 8N1). For a card held to it, it sends the frame Peripherals.Rfid.RfidReader reads: STX, 10 hex digits
// (version byte 00 and the card's 4 bytes), 2 hex digits of checksum (XOR of the 5 bytes), ETX.
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace Zenvibex.Devices
{
    public static class CardReader
    {
        public const string Help =
            "card XXXXXXXX    hold the card with this number (8 hex digits) to the RFID reader\n" +
            "badframe         the RFID reader sends a frame with a wrong checksum\n";

        private static SerialPort _port;

        public static void Start(string line)
        {
            if (!File.Exists(line))
            {
                Console.WriteLine("no RFID line at {0}", line);
                return;
            }
            _port = new SerialPort(line, 9600, Parity.None, 8, StopBits.One);
            _port.Open();
            Console.WriteLine("RFID reader on {0}", line);
        }

        /// <summary>The reader commands; false for any other command.</summary>
        public static bool Execute(string[] w)
        {
            switch (w[0])
            {
                case "card":
                    uint number = uint.Parse(w[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                    Send(Frame(number, false));
                    return true;
                case "badframe":
                    Send(Frame(0x12345678, true));
                    return true;
            }
            return false;
        }

        private static byte[] Frame(uint number, bool wrongChecksum)
        {
            byte[] data = { 0x00, (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number };
            byte checksum = 0;
            foreach (byte b in data)
                checksum ^= b;
            if (wrongChecksum)
                checksum ^= 0xFF;

            StringBuilder frame = new StringBuilder("\u0002");
            foreach (byte b in data)
                frame.Append(b.ToString("X2"));
            frame.Append(checksum.ToString("X2")).Append('\u0003');
            return Encoding.ASCII.GetBytes(frame.ToString());
        }

        private static void Send(byte[] frame)
        {
            if (_port == null)
                throw new InvalidOperationException("no RFID line");
            _port.Write(frame, 0, frame.Length);
            Console.WriteLine("RFID reader sent {0}", Encoding.ASCII.GetString(frame, 1, frame.Length - 2));
        }
    }
}
