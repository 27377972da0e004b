using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// Passes restart alerts between the parts of the program: the last alert stays as AlertStatus for whoever
    /// subscribes later, and subscribers of Alert hear each one as it is sent.
    /// </summary>
    public class Alerter
    {
        public enum AlertEnum
        {
            None,
            PrepareForRestart,
            RestartRequest,
            Restart
        }

        public class AlertEventArgs : EventArgs
        {
            public AlertEventArgs(AlertEnum alert, string reason)
            {
                Alert = alert;
                Reason = reason;
            }

            public AlertEnum Alert { get; private set; }
            public string Reason { get; private set; }
        }

        private static readonly Alerter _instance = new Alerter();

        public static Alerter Instance
        {
            get { return _instance; }
        }

        public event EventHandler<AlertEventArgs> Alert;

        public AlertEnum AlertStatus { get; private set; }

        public void SendAlert(AlertEnum alert, string reason, ZenvibexLogger log)
        {
            log.Warn("Alert {0}: {1}", alert, reason);
            AlertStatus = alert;
            EventHandler<AlertEventArgs> handler = Alert;
            if (handler != null)
                handler(this, new AlertEventArgs(alert, reason));
        }
    }
}
