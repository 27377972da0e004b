namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Parameters for "Stop Charging" web method. Matches the CSI_StopCharging in Zenvibex interface.
    /// </summary>
    public class StopChargingRequest
    {
        public string ChStatCode { get; set; }

        public string ChSocCode { get; set; }

        /// <summary>
        /// ChargId is a long, and TStamp is carried as a string rather than a DateTime.
        /// </summary>
        public long ChargId { get; set; }
        
        public int UserId { get; set; }
        
        public int ManipId { get; set; }

        public string TStamp { get; set; }
    }
}
