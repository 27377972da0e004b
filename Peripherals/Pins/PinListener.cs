/*
 * Polls the power-sense GPIO pin every 100 ms on a background thread started when the single
 * instance is first requested. The value read at construction is the baseline, so only later
 * changes raise PowerSenseChanged, each one on the listener thread.
 */
using System;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.WinCE.GPIO;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Pins
{
    /// <summary>
    /// Watches the power-sense GPIO pin (Const.PowerSensePin) and tells the subscribers of PowerSenseChanged each new
    /// value it reads.
    /// </summary>
    public class PinListener
    {
        /// <summary>
        /// Sleep between pin reads; a change shows up within about this time plus the subscribers'
        /// run time.
        /// </summary>
        private const int PollIntervalMs = 100;

        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static readonly object _lockInstance = new object();
        private static PinListener _instance;

        /// <summary>
        /// Last value seen; written only by the listener thread after the constructor.
        /// </summary>
        private PinValue _powerSense;

        /// <summary>
        /// The first access reads the pin and starts the thread; later accesses return the same
        /// object.
        /// </summary>
        public static PinListener Instance
        {
            get
            {
                lock (_lockInstance)
                {
                    if (_instance == null)
                        _instance = new PinListener();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// The initial read sets the baseline, so no event is raised for the value present at
        /// start.
        /// </summary>
        private PinListener()
        {
            _powerSense = Gpio.Read(Const.PowerSensePin);
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Name = "PinListener";
            thread.Start();
        }

        public bool VerbosePinLogging { get; set; }

        /// <summary>Raised on the listener's thread with the pin's new value.</summary>
        public event Action<PinValue> PowerSenseChanged;

        /// <summary>
        /// Never returns; the thread is a background thread and ends with the process.
        /// </summary>
        private void Listen()
        {
            while (true)
            {
                Thread.Sleep(PollIntervalMs);
                PinValue value = Gpio.Read(Const.PowerSensePin);
                if (VerbosePinLogging)
                    _log.Debug("PinListener: {0} = {1}", Const.PowerSensePin, value);
                if (value == _powerSense)
                    continue;
                _log.Info("PinListener: {0} changed from {1} to {2}", Const.PowerSensePin, _powerSense, value);
                _powerSense = value;
                // A local copy keeps the null check and the call on the same delegate; a
                // subscriber's exception is logged and the loop continues with the new value
                // already stored.
                Action<PinValue> handler = PowerSenseChanged;
                if (handler == null)
                    continue;
                try
                {
                    handler(value);
                }
                catch (Exception e)
                {
                    _log.ErrorException("PinListener: a subscriber failed", e);
                }
            }
        }
    }
}
