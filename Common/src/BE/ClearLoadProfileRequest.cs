/*
 * Names a socket code and an optional id for clearing a load profile.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class ClearLoadProfileRequest
    {
        public string ChSocCode 
        { get; set; }

        public int? Id 
        { get; set; }
    }
}
