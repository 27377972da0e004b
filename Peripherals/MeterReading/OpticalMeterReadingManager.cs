using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Meter read through its optical port by a reading head on the Modbus line. The head keeps
    /// the meter's last values as IEEE 754 floats in input registers: imported active energy 0
    /// (kWh), active power 2 (W), currents L1-L3 4-8 (A), voltages L1-L3 10-14 (V).
    /// </summary>
    public class OpticalMeterReadingManager : ModbusMeterReadingManager
    {
        private const ushort ValueCount = 8;

        public OpticalMeterReadingManager(ChStatSettings.ChSpotSettings settings, Modbus modbus)
            : base(settings, modbus, 3)
        {
        }

        internal override MeterCommunicationType MeterType { get { return MeterCommunicationType.ModbusOptical; } }
        protected override ushort EnergyRegister { get { return 0; } }
        protected override ushort PowerRegister { get { return 2; } }
        protected override float PowerToW { get { return 1f; } }
        protected override ushort CurrentRegister { get { return 4; } }
        protected override ushort VoltageRegister { get { return 10; } }

        /// <summary>
        /// Reads all values of the head in one request and keeps energy and power as the last
        /// values (LastMeterValue, LastCurrentPowerValue).
        /// </summary>
        public void ReadValuesIntoCache()
        {
            float?[] values = ReadingQueue.Execute(TaskPriority.Normal, () => ReadFloats(EnergyRegister, ValueCount));
            if (values == null)
            {
                StoreMeterValue(null);
                StoreCurrentPower(null);
                return;
            }
            StoreMeterValue(values[0]);
            StoreCurrentPower(values[1]);
        }
    }
}
