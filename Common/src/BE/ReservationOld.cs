/*
 * Stores one reservation record (its id, the user's id, a start and end time and a socket code),
 * each exposed through a property that only reads or writes its field.
 */
using System;
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class ReservationOld
	{
		private int _id;

		private int _userId;

		private DateTime _startTime;

		/// <summary>
		/// Nothing here keeps EndTime after StartTime, so callers must order the two times
		/// themselves.
		/// </summary>
		private DateTime _endTime;

		private string _socketCode;

		public int Id
		{
			get
			{

				return this._id;
			}
			set
			{

				this._id = value;
			}
		}

		public int UserId
		{
			get
			{

				return this._userId;
			}
			set
			{

				this._userId = value;
			}
		}

		public DateTime StartTime
		{
			get
			{

				return this._startTime;
			}
			set
			{

				this._startTime = value;
			}
		}

		public DateTime EndTime
		{
			get
			{

				return this._endTime;
			}
			set
			{

				this._endTime = value;
			}
		}

		public string SocketCode
		{
			get
			{

				return this._socketCode;
			}
			set
			{

				this._socketCode = value;
			}
		}
	}
}
