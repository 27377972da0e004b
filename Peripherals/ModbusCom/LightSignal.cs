/*
 * Drives the front lights through single-register writes on the shared Modbus master.
 * SetUpChargingSpots maps each socket name to its position, and UpdateStatus turns a socket's
 * ChargingStatusEnum into a packed light value for that socket's register. The circle methods
 * write fixed values to the base register. Every write goes through Write, which does nothing
 * after Dispose and only logs while no light driver is configured.
 */
using System;
using System.Collections.Generic;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// The station's front lights: a circle and one light a socket, set through the light driver (Modbus slave
    /// LightDriverSlaveAddress) when UseDriverToSetLights is on. The circle is register LightSettingsRegister, the light
    /// of the n-th socket given to SetUpChargingSpots (n from 0) is register LightSettingsRegister + 1 + n.
    /// A light register holds colour (bits 8-11), flashing (bit 12) and intensity in percent (bits 0-7).
    /// </summary>
    public class LightSignal : IDisposable
    {
        /// <summary>
        /// Colour codes, shifted into bits 8-11 by LightValue.
        /// </summary>
        public const ushort Off = 0, Green = 1, Blue = 2, Red = 3, Yellow = 4;
        public const ushort Flashing = 0x1000;

        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private readonly Modbus _modbus;
        /// <summary>
        /// Socket name to position in the last array given to SetUpChargingSpots; the dictionary is
        /// also the lock for itself.
        /// </summary>
        private readonly Dictionary<string, int> _socketIndexes = new Dictionary<string, int>();
        private bool _disposed;

        public static LightSignal Create(Modbus modbus)
        {
            return new LightSignal(modbus);
        }

        private LightSignal(Modbus modbus)
        {
            _modbus = modbus;
        }

        public void SetUpChargingSpots(string[] socketNames)
        {
            lock (_socketIndexes)
            {
                // A new setup replaces the old mapping entirely; with a duplicate name, the later
                // position wins.
                _socketIndexes.Clear();
                for (int i = 0; i < socketNames.Length; i++)
                    _socketIndexes[socketNames[i]] = i;
            }
        }

        public void UpdateStatus(string socketCode, ChargingStatusEnum status)
        {
            int index;
            // Only the lookup is locked; the Modbus write runs outside the lock so other threads
            // are not held while the line is busy.
            lock (_socketIndexes)
            {
                if (!_socketIndexes.TryGetValue(socketCode, out index))
                {
                    _log.Warn("LightSignal: socket {0} was not set up", socketCode);
                    return;
                }
            }
            // With a LightSettingsRegister of 100, the socket at position 1 is written to register
            // 102.
            Write((ushort)(ChStatSettings.Current.LightSettingsRegister + 1 + index), LightValue(status), "socket " + socketCode + " " + status);
        }

        public void GreenFlashingCircle()
        {
            Write(ChStatSettings.Current.LightSettingsRegister, LightValue(Green, true, 100), "circle green flashing");
        }

        public void RedCircle()
        {
            Write(ChStatSettings.Current.LightSettingsRegister, LightValue(Red, false, 100), "circle red");
        }

        public void TurnCircleOff()
        {
            Write(ChStatSettings.Current.LightSettingsRegister, LightValue(Off, false, 0), "circle off");
        }

        public void Dispose()
        {
            // Only marks the object; later writes return silently, and the Modbus master is not
            // closed here.
            _disposed = true;
        }

        /// <summary>Light of a socket in the given status; an available socket shines at DefaultLightIntensity.</summary>
        internal static ushort LightValue(ChargingStatusEnum status)
        {
            switch (status)
            {
                case ChargingStatusEnum.NotCharging: return LightValue(Green, false, ChStatSettings.Current.DefaultLightIntensity);
                case ChargingStatusEnum.Charging: return LightValue(Blue, false, 100);
                case ChargingStatusEnum.WaitingForCarReady: return LightValue(Blue, true, 100);
                case ChargingStatusEnum.ChargingPaused: return LightValue(Yellow, false, 100);
                case ChargingStatusEnum.StoppedCharging: return LightValue(Green, true, 100);
                case ChargingStatusEnum.SelfTest: return LightValue(Yellow, true, 100);
                case ChargingStatusEnum.HasErrors:
                case ChargingStatusEnum.OutOfOrder: return LightValue(Red, false, 100);
                case ChargingStatusEnum.RCDAutoreclosure: return LightValue(Red, true, 100);
                default: return LightValue(Off, false, 0);
            }
        }

        internal static ushort LightValue(ushort colour, bool flashing, int intensity)
        {
            // Green flashing at 100 % gives (1 << 8) | 0x1000 | 100 = 0x1164. The intensity is
            // clamped to 0-100, so 150 becomes 100 and -5 becomes 0.
            return (ushort)((colour << 8) | (flashing ? Flashing : 0) | (byte)Math.Max(0, Math.Min(100, intensity)));
        }

        private void Write(ushort register, ushort value, string what)
        {
            if (_disposed)
                return;
            // The settings are read on every write, so a changed driver flag or slave address
            // applies from the next write on.
            ChStatSettings settings = ChStatSettings.Current;
            if (!settings.UseDriverToSetLights)
            {
                _log.Debug("LightSignal: {0} (no light driver in use)", what);
                return;
            }
            if (!_modbus.PresetSingleRegister(settings.LightDriverSlaveAddress, register, value))
                _log.Error("LightSignal: could not set {0}", what);
        }
    }
}
