using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ChargingStation.Tests
{
    /// <summary>
    /// The device stand-in (stubs/Devices) that test.sh starts through stubs/Devices/start-lines.sh: its line is COM3
    /// in the test's working folder, its commands go to devices.in and what it prints to devices.log.
    /// </summary>
    internal static class DeviceLine
    {
        public const string Commands = "devices.in", Log = "devices.log";

        /// <summary>Sends one command and waits (up to 5 s) until the stand-in has carried it out.</summary>
        public static void Send(string command)
        {
            int before = Echoes(command);
            using (FileStream fifo = new FileStream(Commands, FileMode.Open, FileAccess.Write))
            {
                byte[] line = Encoding.ASCII.GetBytes(command + "\n");
                fifo.Write(line, 0, line.Length);
            }
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (Echoes(command) == before)
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("the device stand-in did not take: " + command);
                Thread.Sleep(20);
            }
        }

        /// <summary>How many lines of the stand-in's log hold the text, once what was just sent has had time to show.</summary>
        public static int Count(string text)
        {
            Thread.Sleep(300);
            using (StreamReader reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Count(l => l.Contains(text));
        }

        private static int Echoes(string command)
        {
            using (StreamReader reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split('\n').Count(l => l.TrimEnd('\r') == "> " + command);
        }
    }
}
