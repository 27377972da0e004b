/*
 * Holds a charging spot's availability value alongside a free-form text string, as a plain data
 * object whose setters store values without any checks.
 */
using System.Xml.Serialization;
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class ChSpotStatus
	{
		private ChSpotAvailabilityEnum _status;

		private string _additionalData;

		public ChSpotAvailabilityEnum Status
		{
			get
			{

				return this._status;
			}
			set
			{

				this._status = value;
			}
		}

		public string AdditionalData
		{
			get
			{

				return this._additionalData;
			}
			set
			{

				this._additionalData = value;
			}
		}
	}
}
