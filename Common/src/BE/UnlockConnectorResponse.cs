/*
 * Carries the integer status of an unlock-connector reply.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class UnlockConnectorResponse
    {
        public int status { get; set; }
    }
}
