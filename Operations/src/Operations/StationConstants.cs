using Zenvibex.ObraNia.ChargingStation.Common;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Constants of the station that are not settings.
    /// </summary>
    public static class StationConstants
    {
        /// <summary>
        /// Milliseconds in one second; settings given in seconds are multiplied by it for timers.
        /// </summary>
        public const int MS_IN_SEC = 1000;

        /// <summary>
        /// Flash folder that holds the programs and their logs, ending with a separator.
        /// </summary>
        public const string ROOT_FOLDER = Const.ProgramFiles;
    }
}
