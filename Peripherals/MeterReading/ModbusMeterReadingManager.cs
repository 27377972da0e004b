using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// A meter on the Modbus line at ChSpotSettings.MeterSlaveNumber whose values are IEEE 754
    /// floats (high word first) in input registers (function code 4). A subclass gives the
    /// meter's register map.
    /// </summary>
    public abstract class ModbusMeterReadingManager : MeterReadingManagerBase
    {
        private const byte ReadInputRegisters = 4;

        private readonly Modbus _modbus;
        private readonly byte _slave;
        private readonly int _phases;

        protected ModbusMeterReadingManager(ChStatSettings.ChSpotSettings settings, Modbus modbus, int phases)
            : base(settings)
        {
            _modbus = modbus;
            _slave = settings.MeterSlaveNumber;
            _phases = phases;
        }

        /// <summary>First register of the imported active energy.</summary>
        protected abstract ushort EnergyRegister { get; }
        /// <summary>Factor that turns the energy register into kWh.</summary>
        protected virtual float EnergyToKWh { get { return 1f; } }
        /// <summary>First register of the active power.</summary>
        protected abstract ushort PowerRegister { get; }
        /// <summary>Factor that turns the power register into W.</summary>
        protected abstract float PowerToW { get; }
        /// <summary>First register of the L1 current; L2 and L3 follow.</summary>
        protected abstract ushort CurrentRegister { get; }
        /// <summary>First register of the L1 voltage; L2 and L3 follow.</summary>
        protected abstract ushort VoltageRegister { get; }

        /// <summary>
        /// Samples the meter at every load-profile period end; set by ChargingSpot.
        /// </summary>
        public LoadProfileWorker LoadProfileWorker { get; set; }

        /// <summary>
        /// The energy at the end of the last load-profile period, and its time, when the worker
        /// has one; otherwise the energy read now.
        /// </summary>
        public override float? ReadEnergyActive(TaskPriority priority)
        {
            LoadProfileWorker worker = LoadProfileWorker;
            if (worker != null && worker.LastPeriodMeterValue.HasValue)
                return worker.LastPeriodMeterValue;
            return base.ReadEnergyActive(priority);
        }

        public override DateTime EnergyActiveTimestamp
        {
            get
            {
                LoadProfileWorker worker = LoadProfileWorker;
                if (worker != null && worker.LastPeriodMeterValue.HasValue)
                    return worker.LastPeriodEnd;
                return base.EnergyActiveTimestamp;
            }
        }

        protected override float? ReadEnergy()
        {
            float?[] values = ReadFloats(EnergyRegister, 1);
            return values == null ? null : values[0] * EnergyToKWh;
        }

        protected override float? ReadPower()
        {
            float?[] values = ReadFloats(PowerRegister, 1);
            return values == null ? null : values[0] * PowerToW;
        }

        protected override float?[] ReadCurrents()
        {
            return ReadFloats(CurrentRegister, _phases);
        }

        protected override float?[] ReadVoltages()
        {
            return ReadFloats(VoltageRegister, _phases);
        }

        /// <summary>
        /// Reads count floats from start on; the result always has 3 entries (phases the meter
        /// does not have stay null), or is null when the read fails.
        /// </summary>
        protected float?[] ReadFloats(ushort start, int count)
        {
            ushort registers = (ushort)(count * 2);
            byte[] query = new byte[8];
            _modbus.BuildMessage(_slave, ReadInputRegisters, start, registers, ref query);

            byte[] response;
            if (!_modbus.ReadRegisters(query, registers, out response) || response == null || response.Length < registers * 2)
            {
                _log.Warn("Meter {0} (slave {1}): reading {2} registers from {3} failed", _settings.SocketCode, _slave, registers, start);
                return null;
            }

            float?[] values = new float?[Math.Max(3, count)];
            for (int i = 0; i < count; i++)
            {
                byte[] word = new byte[4];
                // Modbus sends the high word first and each word high byte first.
                word[0] = response[i * 4 + 3];
                word[1] = response[i * 4 + 2];
                word[2] = response[i * 4 + 1];
                word[3] = response[i * 4];
                values[i] = BitConverter.ToSingle(word, 0);
            }
            return values;
        }
    }
}
