using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Algodue meter on RS485 (UPM register map, IEEE 754 block from 0x1000): voltages L1-L3
    /// 0x1002-0x1006 (V), currents L1-L3 0x1010-0x1014 (A), system active power 0x102E (W),
    /// imported active energy 0x103E (Wh).
    /// </summary>
    public class MeterReadingManagerAlgodue : ModbusMeterReadingManager
    {
        public MeterReadingManagerAlgodue(ChStatSettings.ChSpotSettings settings, Modbus modbus)
            : base(settings, modbus, 3)
        {
        }

        internal override MeterCommunicationType MeterType { get { return MeterCommunicationType.ModbusAlgodue; } }
        protected override ushort EnergyRegister { get { return 0x103E; } }
        protected override float EnergyToKWh { get { return 0.001f; } }
        protected override ushort PowerRegister { get { return 0x102E; } }
        protected override float PowerToW { get { return 1f; } }
        protected override ushort CurrentRegister { get { return 0x1010; } }
        protected override ushort VoltageRegister { get { return 0x1002; } }
    }
}
