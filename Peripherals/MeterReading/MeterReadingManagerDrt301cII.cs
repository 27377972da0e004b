using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Three-phase meter DRT-301C-II (Forlong register map, IEEE 754 floats): voltages L1-L3
    /// 0x0010-0x0014 (V), currents L1-L3 0x0050-0x0054 (A), total active power 0x0096 (kW),
    /// imported active energy 0x0160 (kWh).
    /// </summary>
    public class MeterReadingManagerDrt301cII : ModbusMeterReadingManager
    {
        public MeterReadingManagerDrt301cII(ChStatSettings.ChSpotSettings settings, Modbus modbus)
            : base(settings, modbus, 3)
        {
        }

        internal override MeterCommunicationType MeterType { get { return MeterCommunicationType.ModbusDrt301cII; } }
        protected override ushort EnergyRegister { get { return 0x0160; } }
        protected override ushort PowerRegister { get { return 0x0096; } }
        protected override float PowerToW { get { return 1000f; } }
        protected override ushort CurrentRegister { get { return 0x0050; } }
        protected override ushort VoltageRegister { get { return 0x0010; } }
    }
}
