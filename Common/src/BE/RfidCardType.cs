/*
 * RFID card kinds numbered 1 and 2, so a default 0 matches no member.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum RfidCardType
    {
        PolniSi = 1,
        Petrol = 2
    }
}
