/*
 * Carries a station code and a DateTime timestamp that together make up a restart request, both
 * exposed as plain settable properties.
 */
using System;
using Zenvibex.WinCE.GPIO;
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class RestartStationRequest
	{
		private string _chStatCode;

		private DateTime _tStamp;

		public string ChStatCode
		{
			get
			{

				return this._chStatCode;
			}
			set
			{

				this._chStatCode = value;
			}
		}

		public DateTime TStamp
		{
			get
			{

				return this._tStamp;
			}
			set
			{

				this._tStamp = value;
			}
		}
	}
}
