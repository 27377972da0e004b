using System.Diagnostics;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Status values of a Charging Station's Authentication.
    /// </summary>
    public enum AuthenticationStatusEnum
    {
        /// <summary>
        /// Authentication status is waiting for a response.
        /// </summary>
        Requested = 0,

        /// <summary>
        /// Authentication status is verifying.
        /// </summary>
        Verifying = 1,

        /// <summary>
        /// Authentication unaccepted, SW unknown
        /// </summary>
        Fail = 2,

        /// <summary>
        /// Authentication successful, SW known.
        /// </summary>
        Success = 3,

        /// <summary>
        /// Communication errror between station and WS
        /// </summary>
        WsCommunicationError = 4
    }

    /// <summary>
    /// Ways in which a Charging Station's Authentication can be made.
    /// </summary>
    public enum AuthenticationTypeEnum
    {
        /// <summary>
        /// Authentication via RFID card.
        /// </summary>
        RfidCard = 0,

        /// <summary>
        /// Authentication via EIM
        /// </summary>
        CarId = 1,

        /// <summary>
        /// Authentication from a csms center
        /// </summary>
        FromCenter = 2,

        /// <summary>
        /// Authentication via ISO certificate
        /// </summary>
        Certificate = 3
    }

    /// <summary>
    /// One authentication attempt. Each instance starts its own timer and begins at Requested, so a
    /// fresh instance gives a new attempt a fresh timer and status.
    /// </summary>
    internal class Authentication
    {
        #region Members...
        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Set by the initializer rather than through Status, so the starting Requested value is
        /// never logged.
        /// </summary>
        private AuthenticationStatusEnum _status = AuthenticationStatusEnum.Requested;

        #endregion

        #region Properties...
        /// <summary>
        /// Gets the type of the authentication.
        /// </summary>
        public AuthenticationTypeEnum AuthenticationType { get; private set; }

        /// <summary>
        /// Gets the Authentication status.
        /// </summary>
        public AuthenticationStatusEnum Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                // Logs on every assignment, even when the value is unchanged. It reads
                // AuthenticationType, which the constructor sets before any caller can assign
                // Status.
                _log.Debug("{0} AuthenticationStatus: {1}", AuthenticationType.ToString(), _status.ToString());
            }
        }

        /// <summary>
        /// Gets the time elapsed since this authentication cycle started.
        /// </summary>
        public Stopwatch TimeSinceStarted { get; private set; }

        /// <summary>
        /// Gets the card serial number, reported by the RFID reader
        /// </summary>
        public string CardSerial { get; set; }

        /// <summary>
        /// Datbase value of the the user.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Gets the parsed AuthenticationToken, sent by the SW.
        /// </summary>
        public int? UserIdentificationId { get; set; }

        /// <summary>
        /// Is the authentication is for new Card
        /// </summary>
        public bool IsTemporaryUserId { get; set; }

        #endregion

        #region Constructors...
        /// <summary>
        /// Initializes a new instance of the <see cref="Authentication" /> class.
        /// </summary>
        /// <param name="type">The type of the authentication.</param>
        public Authentication(AuthenticationTypeEnum type)
        {
            this.AuthenticationType = type;
            // Started at construction, so elapsed time counts from object creation, not from any
            // status change. Nothing in this class stops or resets it, so Elapsed covers the whole
            // lifetime of the instance.
            this.TimeSinceStarted = new Stopwatch();
            this.TimeSinceStarted.Start();
            // Only explicit; a bool already defaults to false until a caller marks the card as
            // new.
            this.IsTemporaryUserId = false;
        }
        #endregion
    }
}
