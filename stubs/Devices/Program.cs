// Stand-in for the devices on the charging station's serial lines: on the Modbus RS-485 line the IEC 61851 socket
// controller (slave 1), the light driver (slave 2) and the I/O controller (slave 10), numbered as ChStatSettings'
// defaults number them. It keeps their registers in memory, prints what the station writes, and reads commands on its
// standard input that change what the devices sense ("help" lists them).
// The energy meters on the same line (Meters.cs) and the RFID card reader on its own line (CardReader.cs) have files
// of their own.
//
// Usage: mono Devices.exe <modbus line>      (the far end of the socat line whose near end is COM3)
//
// Register layout (the first commit fixes registers 5 and 21, slaves 1, 2 and 10 and the bits 4 and 8 of a socket's
// flags byte; the rest is the plainest choice, kept the same in Peripherals.ModbusCom):
//   Every slave      0-1  version v1 v2 | v3 v4 (high byte first)
//   IEC controller   5    flags: socket 1 low byte, socket 2 high byte; each byte
//                         0x01 cable in station, 0x02 cable in car, 0x04 car ready, 0x08 contactor feedback (one-flag
//                         controllers, v3 < 2), 0x10 car draws on a single phase, 0x20 socket fault
//                    21   contactor feedback: socket 1 low byte, socket 2 high byte; each byte 0x07 the three poles
//                         closed, 0x08 self-test feedback present (with the poles of the phases powered: 0x01 or 0x07)
//                    30-33 / 40-43  socket 1 / 2: contactor output (ContactorOutputFlags: 1 on, 2 PWM, 4 lock,
//                         8 unlock, 0x10/0x20 self-test on/off, 0x80 welding check), max current (A),
//                         max cable current (A), lid locking
//   Light driver     1    circle; 2, 3 front light of socket 1, 2; 11, 12 light in a Bals socket 1, 2
//                         value: colour in bits 8-11 (0 off, 1 green, 2 blue, 3 red, 4 yellow), 0x1000 flashing,
//                         intensity % in bits 0-7
//   I/O controller   2    inputs (low byte): 0x01 input 1, 0x02 input 2, 0x04 protection (RCD) tripping,
//                         0x08 mains power lost; outputs (high byte)
//                    3    temperature, degrees C
//                    10-13 configuration: station type, meter type socket 1, meter type socket 2, IEC version
//                    20   watchdog: 1 blocked, 0 running
//                    21   command: 1 reset system, 2 restart ARM
//                    22   reboot the Modbus node with this slave number
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenvibex.Devices
{
    public static class Program
    {
        public const byte IecSlave = 1, LightSlave = 2, IoSlave = 10;
        public const ushort FlagsRegister = 5, FeedbackRegister = 21, TemperatureRegister = 3, InputsRegister = 2;

        private static readonly object _lock = new object();
        private static readonly Dictionary<byte, Slave> _slaves = new Dictionary<byte, Slave>();
        private static ModbusLine _modbus;
        private static readonly bool[] _selfTest = new bool[2];

        public static int Main(string[] args)
        {
            string modbusLine = args.Length > 0 ? args[0] : "COM3.devices";
            SetUpSlaves();
            _modbus = new ModbusLine(modbusLine, 19200, _slaves, _lock);
            _modbus.Start();
            string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(modbusLine));
            Meters.Start(_slaves, _lock, folder);
            CardReader.Start(System.IO.Path.Combine(folder, "COM2.devices"));
            Console.WriteLine("devices ready on {0}", modbusLine);

            string command;
            while ((command = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + command);
                try
                {
                    Execute(command.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Console.WriteLine("? {0} (try help)", e.Message);
                }
            }
            // no more commands: keep answering on the line until stopped
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void SetUpSlaves()
        {
            Slave iec = new Slave("IEC controller");
            iec[0] = 0x0100;
            iec[1] = 0x0200;
            iec[32] = iec[42] = 32;
            iec.Written = IecWritten;
            _slaves[IecSlave] = iec;

            Slave lights = new Slave("light driver");
            lights[0] = 0x0100;
            lights.Written = (r, old, v) => Console.WriteLine("lights: {0} = {1}", LightName(r), LightText(v));
            _slaves[LightSlave] = lights;

            Slave io = new Slave("I/O controller");
            io[0] = 0x0100;
            io[1] = 0x0100;
            io[TemperatureRegister] = 25;
            io.Written = IoWritten;
            _slaves[IoSlave] = io;
        }

        /// <summary>Every command the stand-in understands; what a device senses changes here.</summary>
        private static void Execute(string[] w)
        {
            if (w.Length == 0)
                return;
            lock (_lock)
            {
                switch (w[0])
                {
                    case "plug": SetFlags(Socket(w), 0x01, 0); break;
                    case "car": SetFlags(Socket(w), 0x03, 0); break;
                    case "ready": SetFlags(Socket(w), 0x07, 0); break;
                    case "notready": SetFlags(Socket(w), 0, 0x04); break;
                    case "unplug": SetFlags(Socket(w), 0, 0x17); break;
                    case "phases": SetFlags(Socket(w), w[2] == "1" ? (byte)0x10 : (byte)0, w[2] == "1" ? (byte)0 : (byte)0x10); break;
                    case "fault": SetFlags(Socket(w), On(w[2]) ? (byte)0x20 : (byte)0, On(w[2]) ? (byte)0 : (byte)0x20); break;
                    case "temp": _slaves[IoSlave][TemperatureRegister] = (ushort)short.Parse(w[1]); break;
                    case "input": SetInput(w[1] == "1" ? (byte)0x01 : (byte)0x02, On(w[2])); break;
                    case "rcd": SetInput(0x04, On(w[1])); break;
                    case "power": SetInput(0x08, w[1] == "lost"); break;
                    case "reset": ResetIecController(); break;
                    case "badcrc": _modbus.NextReplyBadCrc = true; break;
                    case "exception": _modbus.NextReplyException = true; break;
                    case "show": Show(); break;
                    case "help": Help(); break;
                    default:
                        if (!Meters.Execute(w) && !CardReader.Execute(w))
                            throw new ArgumentException("unknown command " + w[0]);
                        break;
                }
            }
        }

        private static void Help()
        {
            Console.WriteLine(
                "plug N           cable plugged into socket N (1 or 2)\n" +
                "car N            cable plugged into socket N and into the car\n" +
                "ready N          car on socket N ready to charge (state C)\n" +
                "notready N       car on socket N not ready\n" +
                "unplug N         cable out of car and socket N\n" +
                "phases N 1|3     car on socket N draws on one / three phases\n" +
                "fault N on|off   socket controller reports a fault on socket N\n" +
                "temp C           temperature the I/O controller measures\n" +
                "input 1|2 on|off digital input 1 / 2 (decrease power)\n" +
                "rcd on|off       protection (RCD) tripping\n" +
                "power lost|ok    mains power lost / back\n" +
                "reset            socket controller restarts: no answer for 2 s, outputs and max currents back to 0\n" +
                "badcrc           next reply goes out with a wrong CRC\n" +
                "exception        next reply is a Modbus exception\n" +
                "show             print all registers\n" + (Meters.Help + CardReader.Help).TrimEnd('\n'));
        }

        private static int Socket(string[] w)
        {
            int socket = int.Parse(w[1]);
            if (socket < 1 || socket > 2)
                throw new ArgumentException("socket is 1 or 2");
            return socket - 1;
        }

        private static bool On(string word)
        {
            return word == "on" || word == "1";
        }

        private static void SetFlags(int socket, byte set, byte clear)
        {
            Slave iec = _slaves[IecSlave];
            int shift = 8 * socket;
            ushort flags = iec[FlagsRegister];
            flags = (ushort)((flags & ~(clear << shift)) | (set << shift));
            iec[FlagsRegister] = flags;
            Console.WriteLine("socket {0} flags = {1}", socket + 1, Convert.ToString((flags >> shift) & 0xFF, 2).PadLeft(8, '0'));
            if (((set | clear) & 0x04) != 0)
                SetContactorOutput(socket, iec[(ushort)(30 + 10 * socket)]);
        }

        private static void SetInput(byte input, bool on)
        {
            Slave io = _slaves[IoSlave];
            io[InputsRegister] = (ushort)(on ? io[InputsRegister] | input : io[InputsRegister] & ~input);
            Console.WriteLine("I/O inputs = {0}", Convert.ToString(io[InputsRegister] & 0xFF, 2).PadLeft(8, '0'));
        }

        private static void IecWritten(ushort register, ushort old, ushort value)
        {
            int socket = register >= 40 && register <= 43 ? 1 : register >= 30 && register <= 33 ? 0 : -1;
            int what = register - (socket == 1 ? 40 : 30);
            if (socket < 0)
                Console.WriteLine("IEC controller: register {0} = {1}", register, value);
            else if (what == 0)
                SetContactorOutput(socket, value);
            else if (what == 1)
                Console.WriteLine("socket {0}: max current = {1} A", socket + 1, value);
            else if (what == 2)
                Console.WriteLine("socket {0}: max cable current = {1} A", socket + 1, value);
            else
                Console.WriteLine("socket {0}: lid locking = {1}", socket + 1, value);
        }

        /// <summary>
        /// As an IEC 61851 controller, the contactor closes while its output is on and the car is ready (state C), and
        /// opens when either ends; its feedback and the one-flag bit show it.
        /// </summary>
        private static void SetContactorOutput(int socket, ushort output)
        {
            Slave iec = _slaves[IecSlave];
            int shift = 8 * socket;
            bool on = (output & 0x01) != 0 && ((iec[FlagsRegister] >> shift) & 0x04) != 0;
            if ((output & 0x10) != 0)
                _selfTest[socket] = true;
            if ((output & 0x20) != 0)
                _selfTest[socket] = false;
            // the self-test closes the poles of the phases the socket powers: L1 only for a single-phase car
            byte poles = (byte)(((iec[FlagsRegister] >> shift) & 0x10) != 0 ? 0x01 : 0x07);
            byte feedback = (byte)((on ? 0x07 : 0) | (_selfTest[socket] ? poles | 0x08 : 0));
            iec[FeedbackRegister] = (ushort)((iec[FeedbackRegister] & ~(0xFF << shift)) | (feedback << shift));
            iec[FlagsRegister] = (ushort)(on ? iec[FlagsRegister] | (0x08 << shift) : iec[FlagsRegister] & ~(0x08 << shift));
            Console.WriteLine("socket {0}: contactor {1}{2}{3}{4}{5}{6}", socket + 1, on ? "ON" : "OFF",
                (output & 0x02) != 0 ? ", PWM" : "", (output & 0x04) != 0 ? ", cable locked" : "",
                (output & 0x08) != 0 ? ", cable unlocked" : "", _selfTest[socket] ? ", self-test" : "",
                (output & 0x80) != 0 ? ", welding check" : "");
        }

        private static void IoWritten(ushort register, ushort old, ushort value)
        {
            switch (register)
            {
                case 10: Console.WriteLine("I/O controller: station type = {0}", value); break;
                case 11: Console.WriteLine("I/O controller: meter type socket 1 = {0}", value); break;
                case 12: Console.WriteLine("I/O controller: meter type socket 2 = {0}", value); break;
                case 13: Console.WriteLine("I/O controller: IEC version = {0}", value); break;
                case 20: Console.WriteLine("I/O controller: watchdog {0}", value == 1 ? "BLOCKED" : "RUNNING"); break;
                case 21: Console.WriteLine("I/O controller: {0}", value == 1 ? "RESET SYSTEM" : value == 2 ? "RESTART ARM" : "command " + value); break;
                case 22: Console.WriteLine("I/O controller: REBOOT MODBUS NODE {0}", value); break;
                default: Console.WriteLine("I/O controller: register {0} = {1}", register, value); break;
            }
        }

        private static void ResetIecController()
        {
            Slave iec = _slaves[IecSlave];
            iec.SilentUntil = DateTime.Now.AddSeconds(2);
            for (int socket = 0; socket < 2; socket++)
            {
                iec[(ushort)(30 + 10 * socket)] = 0;
                iec[(ushort)(31 + 10 * socket)] = 0;
                _selfTest[socket] = false;
            }
            iec[FeedbackRegister] = 0;
            iec[FlagsRegister] = (ushort)(iec[FlagsRegister] & ~0x0808);
            Console.WriteLine("IEC controller restarting");
        }

        private static string LightName(ushort register)
        {
            switch (register)
            {
                case 1: return "circle";
                case 2: return "socket 1 front";
                case 3: return "socket 2 front";
                case 11: return "Bals socket 1";
                case 12: return "Bals socket 2";
                default: return "register " + register;
            }
        }

        private static string LightText(ushort value)
        {
            string[] colours = { "off", "green", "blue", "red", "yellow" };
            int colour = (value >> 8) & 0x0F;
            return (colour < colours.Length ? colours[colour] : "colour " + colour)
                + ((value & 0x1000) != 0 ? " flashing" : "") + " " + (value & 0xFF) + "%";
        }

        private static void Show()
        {
            foreach (KeyValuePair<byte, Slave> s in _slaves)
            {
                List<ushort> registers = new List<ushort>(s.Value.Registers.Keys);
                registers.Sort();
                Console.WriteLine("slave {0} ({1}): {2}", s.Key, s.Value.Name,
                    string.Join(", ", registers.ConvertAll(r => r + "=" + s.Value[r]).ToArray()));
            }
        }
    }
}
