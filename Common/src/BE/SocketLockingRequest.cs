namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Parameters for "SocketLocking" web method. Matches the CSI_SocketLocking in Zenvibex interface.
    /// </summary>
    public class SocketLockingRequest
    {
        public string ChStatCode { get; set; }

        public string ChSocCode { get; set; }

        /// <summary>
        /// Single flag selects the direction of the request: true locks, false unlocks.
        /// </summary>
        public bool ShouldLock { get; set; }
   }
}
