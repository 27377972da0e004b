using System;


using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.IEC15118;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
	/// <summary>
	/// Holds data about the current user that just interact with the charger
	/// </summary>
	class UserSession
	{
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

		#region authentication values

		public string CardSerial { get; set; }
		public string FirstName { get; set; }
		public int? UserIdentificationId { get; set; }

		/// <summary>
		/// Gets or sets user id. The user id holds the real user id Or the
		/// internal user. (e.g. the user 0 or 1).
        /// If this property = null, then the user has not been authenticated
		/// </summary>
		public int? UserId { get; set; }
		public bool IsTemporaryUserId { get; set; }

		#endregion

		#region charging values

		//Currnet reservation
		public Reservation Reservation { get; set; }
		// Socket plugged by the user
		public Socket PluggedInSocket { get; set; }
		public LanguageRes Language { get; set; }

		public int? ChargingId { get; set; }
		public bool IsTemporaryChargingId { get; set; }

        private float? _startMeterValue = null;
		public float? StartMeterValue 
        {
            get { return _startMeterValue; }
            set 
            {
                _startMeterValue = value;
                // Every assignment is logged, including the null set by the constructor.
                _log.Debug("UserSession.StartMeterValue: {0}", _startMeterValue);
            } 
        }
		/// <summary>
		/// used for negotiation of the max cable current
		/// </summary>
		public short? MaxCableCurrent { get; set; }
		/// <summary>
		/// Последно зададения установъчен ток
		/// </summary>
		public ushort LastSetCurrent { get; set; }
		public CarPhasesEnum CarPhases { get; set; }

		public bool IsResumed { get; set; }

		public DateTime? ChargingEnded { get; set; }

        public CommunicationSession CommSession15118 { get; set; }


		#endregion

        /// <summary>
        /// Without authentication the session gets internal user 1 and identification 1; otherwise
        /// UserId stays null (unauthenticated) and identification is 0.
        /// </summary>
        public UserSession(bool requiresAuthentication)
        {
            this.UserIdentificationId = 0;
            this.StartMeterValue = null;
            this.IsTemporaryUserId = false;
            this.IsTemporaryChargingId = false;
			// The enum's zero value until the car's phases are known.
			this.CarPhases = default(CarPhasesEnum);
            this.IsResumed = false;

            if (requiresAuthentication
            )
            {
                this.UserId = null;
            }
            else
            {
                this.UserId = 1;
                this.UserIdentificationId = 1;
            }
        }

	}
}
