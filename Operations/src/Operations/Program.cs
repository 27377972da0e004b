using System;
using System.Threading;
using System.Windows.Forms;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Pins;
using Zenvibex.WinCE.GPIO;
using Timer = System.Threading.Timer;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Start of the Operations program. It runs in the device's flash folder, the folder that holds
    /// NANDFlash\Zenvibex.
    /// </summary>
    public static class Program
    {
        private static ZenvibexLogger _log;

        /// <summary>
        /// Fires when the power-sense pin has shown a power loss for Const.PowerSenseTimeTreshold ms.
        /// </summary>
        private static Timer _powerLossTimer = new Timer(PowerLossConfirmed, null, Timeout.Infinite, Timeout.Infinite);

        [STAThread]
        public static void Main()
        {
            Utils.ConfigureLogging("Operations", ChStatSettings.Current.LoggingLevel);
            _log = ZenvibexLogger.GetLogger();

            PinListener.Instance.PowerSenseChanged += PowerLoss;

            Application.Run(new Operations());
        }

        /// <summary>
        /// Called with each new value of the power-sense pin. A power loss that lasts
        /// Const.PowerSenseTimeTreshold ms stops the program as after a power failure; power coming
        /// back before then cancels it.
        /// </summary>
        public static void PowerLoss(PinValue value)
        {
            if (value == Const.PowerSense_PowerLoss)
            {
                _log.Warn("Power loss sensed. Stopping in {0} ms unless power comes back.", Const.PowerSenseTimeTreshold);
                _powerLossTimer.Change(Const.PowerSenseTimeTreshold, Timeout.Infinite);
            }
            else
            {
                _log.Info("Power sensed.");
                _powerLossTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private static void PowerLossConfirmed(object notUsed)
        {
            OperationsManager.Instance.Quit(true, "Program.PowerLoss");
        }
    }
}
