/*
 * Plain data holder for one charging socket's state: availability and status enums, contactor,
 * socket and cable flags, meter and power readings with their times, and user and reservation
 * details.
 */
using System;
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class DetailedChSpotReport
	{
		public string SocketCode;

		public ChSpotAvailabilityEnum ChSpotAvailability;

		public ChargingStatusEnum ChargingStatus;

		public ProtectionStatusEnum ProtectionStatus;

		public ChSpotOperationStatusEnum OperationStatus;

		public bool IsContactorOn;

		public bool IsSocketInWorkingOrder;

		public bool IsCablePluggedIn;

		public DateTime? LastSucessfulMeterRead;

		public DateTime? LastFailedMeterRead;

		public float? LastMeterValue = null;

		/// <summary>
		/// Defaults to 1 January of year 1, which equals DateTime.MinValue, so a report with no
		/// meter reading has this timestamp beside a null LastMeterValue.
		/// </summary>
		public DateTime LastMeterValueTimestamp = new DateTime(1, 1, 1);

		public float? LastCurrentPowerValue = null;

		/// <summary>
		/// Same year-1 default as LastMeterValueTimestamp.
		/// </summary>
		public DateTime LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);

		public int? UserId = null;

		public bool UserHasReservation = false;
		/// <summary>
		/// Starts at 0 rather than null, unlike the other nullable readings.
		/// </summary>
	    public float? ChargedAmount = 0.0f;
	    public short ReservationStatusId = 0;

	}
}
