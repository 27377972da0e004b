/*
 * Declares a request type that carries no data: it has no members.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class StationReportRequest
	{
	}
}
