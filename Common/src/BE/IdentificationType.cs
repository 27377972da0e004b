/*
 * Identification kinds: RFID (0, the default value) or CarId (1).
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum IdentificationType
    {
        RFID = 0,
        CarId = 1
    };
}
