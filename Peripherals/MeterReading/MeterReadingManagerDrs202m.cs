using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Single-phase meter DRS-202M (Forlong register map, IEEE 754 floats): voltage 0x0010 (V),
    /// current 0x0050 (A), active power 0x0090 (kW), imported active energy 0x0160 (kWh).
    /// </summary>
    public class MeterReadingManagerDrs202m : ModbusMeterReadingManager
    {
        public MeterReadingManagerDrs202m(ChStatSettings.ChSpotSettings settings, Modbus modbus)
            : base(settings, modbus, 1)
        {
        }

        internal override MeterCommunicationType MeterType { get { return MeterCommunicationType.ModbusDrs202m; } }
        protected override ushort EnergyRegister { get { return 0x0160; } }
        protected override ushort PowerRegister { get { return 0x0090; } }
        protected override float PowerToW { get { return 1000f; } }
        protected override ushort CurrentRegister { get { return 0x0050; } }
        protected override ushort VoltageRegister { get { return 0x0010; } }
    }
}
