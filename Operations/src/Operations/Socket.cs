using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// The socket of one charging spot, as the IEC 61851 socket controller sees it: whether the
    /// cable is plugged in a car, and the lock of the socket's lid.
    /// </summary>
    internal class Socket
    {
        /// <summary>
        /// Values written to the socket's lid locking register.
        /// </summary>
        public enum LidLocking
        {
            Unlock = 0,
            Lock = 1
        }

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private ChStatSettings.ChSpotSettings _settings;
        private int _chSpotIndex;
        private ModbusListener _modbusListener;
        private byte _iec61851SlaveNumber;

        public event EventHandler CablePluggedInCar;
        public event EventHandler CablePluggedOutOfCar;

        public Socket(ChStatSettings.ChSpotSettings settings, int chSpotIndex, ChargingSpot chargingSpot,
                      ModbusListener modbusListener, byte iec61851SlaveNumber)
        {
            _settings = settings;
            _chSpotIndex = chSpotIndex;
            ChargingSpot = chargingSpot;
            _modbusListener = modbusListener;
            _iec61851SlaveNumber = iec61851SlaveNumber;
            modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.CableInCar, CableInCarFlagChanged);
        }

        public string SocketCode { get { return _settings.SocketCode; } }

        public ChargingSpot ChargingSpot { get; private set; }

        public bool IsCablePluggedInCar { get { return _modbusListener.GetIsCableInCar(_chSpotIndex); } }

        public bool IsChargingPowerThreePhase { get { return _settings.IsChargingPowerThreePhase; } }

        /// <summary>
        /// False once the station's socket controller has been taken out of order.
        /// </summary>
        public bool IsInWorkingOrder { get { return !_modbusListener.IsStationOutOfOrder; } }

        /// <summary>
        /// Called by the ModbusListener when the cable-in-car flag changes, with its new value.
        /// </summary>
        private void CableInCarFlagChanged(object objNewValue)
        {
            bool isPlugged = (bool)objNewValue;
            _log.Info("#{0} Cable {1} car", SocketCode, isPlugged ? "plugged in" : "plugged out of");

            EventHandler handler = isPlugged ? CablePluggedInCar : CablePluggedOutOfCar;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes the lid locking command to the socket's lid locking register on the IEC 61851
        /// slave. False when the socket has no lid locking or the write failed.
        /// </summary>
        public bool ChangeSocketLidLocking(LidLocking lidLocking)
        {
            if (!_settings.EnableSocketLidLocking)
            {
                _log.Debug("#{0} ChangeSocketLidLocking({1}): socket has no lid locking", SocketCode, lidLocking);
                return false;
            }

            bool success = Modbus.Get().PresetSingleRegister(_iec61851SlaveNumber, _settings.SocketLidLockingRegister, (ushort)lidLocking);
            if (success)
                _log.Info("#{0} Socket lid: {1}", SocketCode, lidLocking);
            else
                _log.Error("#{0} ChangeSocketLidLocking failed while trying to {1}", SocketCode, lidLocking);
            return success;
        }
    }
}
