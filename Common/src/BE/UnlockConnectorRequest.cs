/*
 * Names the station and socket whose connector is to be unlocked.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class UnlockConnectorRequest
    {
        public string ChStatCode { get; set; }
        public string ChSocCode { get; set; }
    }
}
