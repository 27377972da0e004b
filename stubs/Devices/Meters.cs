// Stand-in for the Modbus energy meters on the station's RS-485 line (DRS-202M, DRT-301C-II, Algodue, optical reading
// head), one per socket, each a Modbus slave whose input registers (function 04) hold its values as IEEE 754 floats,
// high word first, at the addresses of Peripherals.MeterReading. While a socket's contactor is closed, its meter
// measures 230 V and the current the station allowed (the socket's max current register) on the phases the car draws
// on, and its energy register grows with that power.
//
// The meters are those of the station's settings (NANDFlash/Zenvibex/ChargingStationSettings.xml beside the line, read
// at start) and those added with the command "meter".
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Zenvibex.Devices
{
    public static class Meters
    {
        public const string Help =
            "meter N TYPE S   meter of socket N is TYPE (drs202m, drt301cii, algodue, optical) at slave S\n" +
            "energy N KWH     energy register of the meter of socket N\n";

        private const double Voltage = 230.0;
        private const int TickMs = 500;

        private class Meter
        {
            public int Socket;
            public string Type;
            public Slave Slave;
            public byte SlaveNumber;
            public int Phases;
            public ushort EnergyRegister, PowerRegister, CurrentRegister, VoltageRegister;
            public double EnergyScale = 1, PowerScale = 1;
            public double EnergyKWh;
        }

        private static readonly List<Meter> _meters = new List<Meter>();
        private static Dictionary<byte, Slave> _slaves;
        private static object _lock;
        private static Timer _timer;
        private static DateTime _lastTick;

        public static void Start(Dictionary<byte, Slave> slaves, object lockObject, string folder)
        {
            _slaves = slaves;
            _lock = lockObject;
            lock (_lock)
                ReadSettings(Path.Combine(folder, Path.Combine("NANDFlash", Path.Combine("Zenvibex", "ChargingStationSettings.xml"))));
            _lastTick = DateTime.Now;
            _timer = new Timer(Tick, null, TickMs, TickMs);
        }

        /// <summary>The meter commands; false for any other command.</summary>
        public static bool Execute(string[] w)
        {
            switch (w[0])
            {
                case "meter":
                    Add(int.Parse(w[1]) - 1, w[2], byte.Parse(w[3]));
                    return true;
                case "energy":
                    Meter meter = _meters.Find(m => m.Socket == int.Parse(w[1]) - 1);
                    if (meter == null)
                        throw new ArgumentException("no meter on socket " + w[1]);
                    meter.EnergyKWh = double.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture);
                    Update(meter, 0);
                    Console.WriteLine("socket {0}: meter energy = {1} kWh", meter.Socket + 1, meter.EnergyKWh);
                    return true;
            }
            return false;
        }

        /// <summary>MeterCommunicationType of each ChSpotSettings: 2 optical, 3 DRS-202M, 4 DRT-301C-II, 6 Algodue.</summary>
        private static void ReadSettings(string file)
        {
            if (!File.Exists(file))
                return;
            XmlDocument settings = new XmlDocument();
            settings.Load(file);
            XmlNodeList spots = settings.SelectNodes("//ChargingSpots/ChSpotSettings");
            for (int i = 0; i < spots.Count; i++)
            {
                XmlNode type = spots[i].SelectSingleNode("MeterCommunicationType");
                XmlNode slave = spots[i].SelectSingleNode("MeterSlaveNumber");
                if (type == null || slave == null)
                    continue;
                string name = type.InnerText == "2" ? "optical" : type.InnerText == "3" ? "drs202m"
                    : type.InnerText == "4" ? "drt301cii" : type.InnerText == "6" ? "algodue" : null;
                try
                {
                    if (name != null)
                        Add(i, name, byte.Parse(slave.InnerText));
                }
                catch (Exception e)
                {
                    Console.WriteLine("meter of socket {0} in {1} left out: {2}", i + 1, file, e.Message);
                }
            }
        }

        private static void Add(int socket, string type, byte slaveNumber)
        {
            if (socket < 0 || socket > 1)
                throw new ArgumentException("socket is 1 or 2");
            if (_slaves.ContainsKey(slaveNumber) && !_meters.Exists(m => m.SlaveNumber == slaveNumber))
                throw new ArgumentException("slave " + slaveNumber + " is another device");

            Meter meter = new Meter { Socket = socket, Type = type, SlaveNumber = slaveNumber };
            switch (type)
            {
                case "drs202m":
                    meter.Phases = 1;
                    meter.VoltageRegister = 0x0010; meter.CurrentRegister = 0x0050; meter.PowerRegister = 0x0090; meter.EnergyRegister = 0x0160;
                    meter.PowerScale = 0.001;
                    break;
                case "drt301cii":
                    meter.Phases = 3;
                    meter.VoltageRegister = 0x0010; meter.CurrentRegister = 0x0050; meter.PowerRegister = 0x0096; meter.EnergyRegister = 0x0160;
                    meter.PowerScale = 0.001;
                    break;
                case "algodue":
                    meter.Phases = 3;
                    meter.VoltageRegister = 0x1002; meter.CurrentRegister = 0x1010; meter.PowerRegister = 0x102E; meter.EnergyRegister = 0x103E;
                    meter.EnergyScale = 1000;
                    break;
                case "optical":
                    meter.Phases = 3;
                    meter.EnergyRegister = 0; meter.PowerRegister = 2; meter.CurrentRegister = 4; meter.VoltageRegister = 10;
                    break;
                default:
                    throw new ArgumentException("meter type is drs202m, drt301cii, algodue or optical");
            }

            foreach (Meter old in _meters.FindAll(m => m.Socket == socket || m.SlaveNumber == slaveNumber))
            {
                _meters.Remove(old);
                _slaves.Remove(old.SlaveNumber);
            }
            meter.Slave = new Slave("meter " + type + " of socket " + (socket + 1));
            _slaves[slaveNumber] = meter.Slave;
            _meters.Add(meter);
            Update(meter, 0);
            Console.WriteLine("socket {0}: meter {1} at slave {2}", socket + 1, type, slaveNumber);
        }

        private static void Tick(object notUsed)
        {
            lock (_lock)
            {
                DateTime now = DateTime.Now;
                double hours = (now - _lastTick).TotalHours;
                _lastTick = now;
                foreach (Meter meter in _meters)
                    Update(meter, hours);
            }
        }

        /// <summary>Sets the meter's registers from what its socket draws now, its energy grown by that power over hours.</summary>
        private static void Update(Meter meter, double hours)
        {
            Slave iec = _slaves[Program.IecSlave];
            int shift = 8 * meter.Socket;
            bool contactorOn = ((iec[Program.FlagsRegister] >> shift) & 0x08) != 0;
            double current = contactorOn ? iec[(ushort)(31 + 10 * meter.Socket)] : 0;
            bool carOnOnePhase = ((iec[Program.FlagsRegister] >> shift) & 0x10) != 0;
            int phasesDrawn = carOnOnePhase ? 1 : meter.Phases;

            // Update sets only the voltage, current, power and energy registers of the meter. Any
            // other register a station reads from this meter gives 0, while a real meter reports
            // measured values there too, such as frequency.
            double power = 0;
            for (int p = 0; p < meter.Phases; p++)
            {
                double phaseCurrent = p < phasesDrawn ? current : 0;
                // Power is taken as voltage times current, as if the power factor were 1, while a
                // real meter measures active power. For example, 16 A drawn on three phases gives
                // 230 × 16 × 3 = 11040 W. At PowerScale 0.001 that puts 11.04 into the power
                // register.
                power += Voltage * phaseCurrent;
                SetFloat(meter.Slave, (ushort)(meter.VoltageRegister + 2 * p), Voltage);
                SetFloat(meter.Slave, (ushort)(meter.CurrentRegister + 2 * p), phaseCurrent);
            }
            meter.EnergyKWh += power / 1000 * hours;
            SetFloat(meter.Slave, meter.PowerRegister, power * meter.PowerScale);
            SetFloat(meter.Slave, meter.EnergyRegister, meter.EnergyKWh * meter.EnergyScale);
        }

        private static void SetFloat(Slave slave, ushort register, double value)
        {
            byte[] b = BitConverter.GetBytes((float)value);
            slave[register] = (ushort)(b[3] << 8 | b[2]);
            slave[(ushort)(register + 1)] = (ushort)(b[1] << 8 | b[0]);
        }
    }
}
