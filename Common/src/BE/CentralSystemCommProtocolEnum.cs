/*
 * Lists the protocols for talking to a central system; values start at 1, so an unset field (0)
 * matches no member.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum CentralSystemCommProtocolEnum
    {
        Zenvibex1_0 = 1,
        OCPP1_2 = 2,
        OCPP1_5 = 3,
        ZenvibexOneWay1_0 = 4,
        OCPP1_6 = 5
    }
}
