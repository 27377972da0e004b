namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// This class allow show status on web page.
    /// </summary>
    public class CommunicationWatchdog
    {
        // Is the communication watchdog enabled.
        private bool _Enabled = false;

        /// <summary>
        /// Defaults to false, so the watchdog stays off until enabled.
        /// </summary>
        public bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; }
        }

        // IP address we ping for network verification
        private string _PingAddress;

        public string PingAddress
        {
            get { return _PingAddress; }
            set { _PingAddress = value; }
        }

        // How many seconds to wait between successive ping attempts.
        private int _PingInterval;

        /// <summary>
        /// Seconds between pings; stored as given, so zero or negative values are not rejected
        /// here.
        /// </summary>
        public int PingInterval
        {
            get { return _PingInterval; }
            set { _PingInterval = value; }
        }

        // How many successive failed pings to wait before device restart.
        private int _RestartAfterFailedSubsequentPings;

        /// <summary>
        /// Count of failed pings in a row before restart; no range is enforced in this class.
        /// </summary>
        public int RestartAfterFailedSubsequentPings
        {
            get { return _RestartAfterFailedSubsequentPings; }
            set { _RestartAfterFailedSubsequentPings = value; }
        }
    }
}
