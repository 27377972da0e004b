/*
 * Pairs a ChStatEvent from the MonitoringWS types with an integer DatabaseID, both held as plain
 * settable properties.
 */
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class StationEvent
	{
		private int _databaseId;

		private ChStatEvent _chStatEvent;

		public int DatabaseID
		{
			get
			{

				return this._databaseId;
			}
			set
			{

				this._databaseId = value;
			}
		}

		public ChStatEvent ChStatEvent
		{
			get
			{

				return this._chStatEvent;
			}
			set
			{

				this._chStatEvent = value;
			}
		}
	}
}
