using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Detailed station report
    /// </summary>
    public class DetailedStationReport
    {
        /// <summary>
        /// Charging spots
        /// </summary>
        public DetailedChSpotReport[] ChargingSpots;

        // Last successful connection time with web service
        public DateTime? LastSucessfulWSConnection;

        // Last unsuccessful connection time with web service
        public DateTime? LastFailedWSConnection;

        // Last successful poll to socket controller
        public DateTime? LastSucessfulSocketControllerPoll;

        // Last unsuccessful poll to socket controller
        public DateTime? LastFailedSocketControllerPoll;

        // Indicate that software downloading for update
        public bool IsDownloadingNewSoftware = false;

    }
}
