using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// The station's input/output controller board, a Modbus slave. It is configured with the station and meter types,
    /// watches the ARM with a watchdog and can restart the ARM, the whole system or one Modbus node.
    /// </summary>
    public class IOController
    {
        public enum MeterTypeEnum : ushort
        {
            None = 0,
            CNS = 1,
            H26_28 = 2,
            B4_65 = 3,
            Wago6843 = 4
        }

        public enum StationTypeEnum : ushort
        {
            ETH_2 = 1
        }

        public const ushort StationTypeRegister = 10;
        public const ushort MeterType1Register = 11;
        public const ushort MeterType2Register = 12;
        public const ushort IecVersionRegister = 13;
        /// <summary>1 = watchdog blocked (the ARM may stop without being restarted), 0 = watchdog running.</summary>
        public const ushort WatchdogRegister = 20;
        /// <summary>Commands, see ResetSystemCommand and RestartARMCommand.</summary>
        public const ushort CommandRegister = 21;
        /// <summary>The number written here is the Modbus slave to be rebooted.</summary>
        public const ushort RebootNodeRegister = 22;
        public const ushort ResetSystemCommand = 1;
        public const ushort RestartARMCommand = 2;

        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private readonly Modbus _modbus;
        private readonly byte _slaveNumber;

        public IOController(Modbus modbus, byte slaveNumber)
        {
            _modbus = modbus;
            _slaveNumber = slaveNumber;
        }

        public bool Configure(StationTypeEnum stationType, MeterTypeEnum meterType1, MeterTypeEnum meterType2, byte iecVersion)
        {
            _log.Info("IOController.Configure station type {0}, meter types {1} and {2}, IEC version {3}", stationType, meterType1, meterType2, iecVersion);
            return _modbus.PresetSingleRegister(_slaveNumber, StationTypeRegister, (ushort)stationType)
                && _modbus.PresetSingleRegister(_slaveNumber, MeterType1Register, (ushort)meterType1)
                && _modbus.PresetSingleRegister(_slaveNumber, MeterType2Register, (ushort)meterType2)
                && _modbus.PresetSingleRegister(_slaveNumber, IecVersionRegister, iecVersion);
        }

        public void BlockWatchdog()
        {
            if (!_modbus.PresetSingleRegister(_slaveNumber, WatchdogRegister, 1))
                _log.Error("IOController: could not block the watchdog");
        }

        public void UnblockWatchdog()
        {
            if (!_modbus.PresetSingleRegister(_slaveNumber, WatchdogRegister, 0))
                _log.Error("IOController: could not unblock the watchdog");
        }

        public bool RebootModbusNode(int slave)
        {
            _log.Info("IOController: rebooting Modbus node {0}", slave);
            return _modbus.PresetSingleRegister(_slaveNumber, RebootNodeRegister, (ushort)slave);
        }

        public bool SendResetSystemCommand()
        {
            _log.Info("IOController: reset system");
            return _modbus.PresetSingleRegister(_slaveNumber, CommandRegister, ResetSystemCommand);
        }

        public bool SendRestartARMCommand()
        {
            _log.Info("IOController: restart ARM");
            return _modbus.PresetSingleRegister(_slaveNumber, CommandRegister, RestartARMCommand);
        }
    }
}
