using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Lights
{
    /// <summary>
    /// The light built into a Bals socket, set through the light driver (Modbus slave LightDriverSlaveAddress) at the
    /// socket's SocketLightsRegister, with the same colours as the front lights (LightSignal).
    /// </summary>
    public class BalsSocketLights
    {
        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private readonly string _socketCode;
        private readonly ushort _register;
        private readonly Modbus _modbus;

        public BalsSocketLights(string socketCode, ushort socketLightsRegister, Modbus modbus)
        {
            _socketCode = socketCode;
            _register = socketLightsRegister;
            _modbus = modbus;
        }

        public void UpdateStatus(ChargingStatusEnum status)
        {
            if (!_modbus.PresetSingleRegister(ChStatSettings.Current.LightDriverSlaveAddress, _register, LightSignal.LightValue(status)))
                _log.Error("BalsSocketLights: could not set the light of socket {0} to {1}", _socketCode, status);
        }
    }
}
