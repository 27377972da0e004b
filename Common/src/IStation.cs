/*
 * One-method contract through which an implementer is taken out of order, given a reason string.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common
{
    public interface IStation
    {
        void TakeOutOfOrder(string reason);
    }
}
