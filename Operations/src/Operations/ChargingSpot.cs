/*
 * Models one charging socket and reacts to its hardware and settings. The constructor builds the
 * Socket and Contactor, picks a meter reading manager by the configured meter communication type
 * and registers it with the Modbus listener, together with per-socket callbacks for IEC flags, IEC
 * resets, current limits and protection tripping. It then creates the timers, most of them
 * stopped, optionally rebuilds an interrupted Schuko session from stored charging data, and
 * subscribes to DSM schedule changes. The ChargingStatus setter drives status reporting, socket
 * lights and error cleanup. RCDTripAndAutoreclosure reports protection tripping and can run one
 * background stop, wait and restart cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using System.Threading;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Lights;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    partial class ChargingSpot : IDisposable
    {
        #region Constants

        /// <summary>
        /// Max duration after the cable has been plugged in and the car didn't respond with a signal
        /// that it is on
        /// </summary>
        private const int CablePlugOutMaxTime = 300000; // 5 minutes

        /// <summary>
        /// Interval within which to check if the charging status needs to be changed:
        /// whether to stop the charging or to turn off the switch on Mennekes
        /// </summary>
        private const int ChargingTimerInterval = 20000;

        /// <summary>
        /// Interval within which to read the power meter
        /// </summary>
        private const int MeterReadingInterval = 120000;

        /// <summary>
        /// Interval within which to read the voltages (via modbus from the other CPU)
        /// </summary>
        private const int VoltageReadingInterval = 60000;

        /// <summary>
        /// Minimum value for setting current for single-phase cars
        /// </summary>
        private const int MinSupportedCurrentSetting = 6;

        /// <summary>
        /// Maximum value for setting current for single-phase cars
        /// </summary>
        private const int MaxSupportedCurrentSetting = 80;
        #endregion

        #region Private members
        public event ProtectionActivatedHandler ProtectionActivated;

        /// <summary>
        /// Raises ProtectionActivated with this spot as sender and null event arguments. Nothing
        /// happens when no handler is subscribed.
        /// </summary>
        void OnProtectionActivated()
        {
            if (ProtectionActivated != null)
                ProtectionActivated(this, null);
        }

        /// <summary>
        /// Backing field for Socket. It is set once in the constructor, and every later use of
        /// Socket.SocketCode depends on that.
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Null when no session is active. Assignments go through the UserSession setter so the
        /// single-phase rule is applied.
        /// </summary>
        private UserSession _userSession = null;
        private object _lockReservations = new object();
        /// <summary>
        /// Holds the spot's reservations. The constructor replaces this initial list with a fresh
        /// empty one.
        /// </summary>
        private List<Reservation> _reservations = new List<Reservation>();

        /// <summary>
        /// Timer that controls the max duration to wait after the cable is plugged in and the car didn't
        /// respond with a "on" signal. After the specified time has elapsed, the socket locking motor
        /// is opened.
        /// </summary>
        private System.Threading.Timer _cablePlugOutTimer;

        /// <summary>
        /// Timer that checks the charging status and switches off the charging if required
        /// </summary>
        private System.Threading.Timer _chargingTimer;

        /// <summary>
        /// Timer that controls reading intervals for the power meter
        /// </summary>
        private System.Threading.Timer _meterReadingTimer;

        /// <summary>
        /// Timer that controls reading intervals for the power network voltage
        /// </summary>
        private System.Threading.Timer _voltageReadingTimer;

        /// <summary>
        /// Timer that controls the power/current used for car charging, related to the charging schedules set
        /// </summary>
        private System.Threading.Timer _chargingScheduleTimer;

        /// <summary>
        /// Timer that checks the contactor status - on/off
        /// </summary>
        private System.Threading.Timer _checkContactorTimer;

        /// <summary>
        /// Timer that triggers sending MeterValues over OCPP (if the OCPP profile is used for sending meter values and is triggered by the sample interval)
        /// </summary>
        private System.Threading.Timer _ocppMeterValueSampleTimer;

        /// <summary>
        /// Object whose purpose is to allow locking while starting/stopping the charging
        /// </summary>
        private object _startStopChargingLock = new object();
        private byte _failedMeterReads = 0;
        private byte _failedCurrentReads = 0;
        private Contactor _contactor;
        private IMeterReadingManager _meterReadingManager;
        private float _lastMeterValue = 0f;
        private Stopwatch _lastMeterValueWatch = new Stopwatch();
        /// <summary>
        /// Five minutes, built as hours, minutes and seconds.
        /// </summary>
        private TimeSpan _maximumTimeBetweenMeterValueChanges = new TimeSpan(0, 5, 0);
        private SocketType _socketType = SocketType.IEC62196_Type2_Mode3;
        /// <summary>
        /// Flag that signals when the end-of-charging communcation message has been sent already
        /// </summary>
        private ManualResetEvent _endOfChargingMessageSentEvent = new ManualResetEvent(false);
        private object _lockSendEndOfChargingMessage = new object();
        private object _lockStartCharging = new object();
        private bool _requiresAuthentication = true;
        private ProtectionStatusEnum _protectionStatus;
        private int _maximumTimeOfCurrentOver105Percent = 880000;
        /// <summary>
        /// Set to DateTime.Now on every assignment of HasErrors to ChargingStatus, including a
        /// repeated assignment of the same value.
        /// </summary>
        public DateTime? chargingSpotHasErrorsTime = null;
        private ChargingStatusEnum _chargingStatus = ChargingStatusEnum.NotCharging;
        private ChSpotAvailabilityEnum _lastStatusForLcd;
        private bool _isIgnoringSocketEvents = false;
        private LanguageRes _defaultLanguage = LanguageRes.GetDefaultLanguage();
        private ModbusListener _modbusListener = null;
        private Modbus _modbus = null;
        private LightSignal _lightSignal = null;
        private DsmScheduleManager _dsmScheduleManager = null;
        private ushort _maxCurrentRegister;        
        private ushort _maxCableCurrentRegister;
        /// <summary>
        /// Exposed read-only through LastSetMaxCurrent. It starts at 0 until a current limit is
        /// recorded.
        /// </summary>
        private int _lastSetMaxCurrent = 0;
        private DateTime? _lastSetMaxCurrentTimestamp = null;
        private MeterCommunicationType _meterCommunicationType;
        /// <summary>
        /// One entry per phase, each starting at Const.GridVoltage. The nullable type lets a phase
        /// hold no value.
        /// </summary>
        private float?[] _voltageOld = { Const.GridVoltage, Const.GridVoltage, Const.GridVoltage };
        private bool _enableMaxCurrentChecking = true;
        private byte _haveVoltagesOnPhases = 0;
        private bool _voltagesRead = false;
        private int _chargingSpotIndex;
        private SocketManufacturerEnum _socketManufacturer;
        private BalsSocketLights _balsSocketLights = null;
        private SocketControllerStates _socketControllerStates = null;
        /// <summary>
        /// Together with _RCDAutoreclosureIsRunning, this limits autoreclosure to a single cycle.
        /// IsRunning blocks a second thread while one is active, and Finished blocks any further
        /// attempt once a cycle ends or fails.
        /// </summary>
        private bool _RCDAutoreclosureFinished = false;
        private bool _RCDAutoreclosureIsRunning = false;
        private TimeSpan _lastChargingScheduleTimerInterval = DefaultChargingScheduleInterval;
        private object _lockChargingScheduleTimerTick = new object();
        private bool _isChargingScheduleTimerTickRunning = false;
        private bool _emergencyAbort = false;
        /// <summary>
        /// Volatile, so a write from one timer or listener thread is seen by reads on the others
        /// without a lock.
        /// </summary>
        private volatile bool _isStoppingCharging = false;
        private bool _isWaitingForCarReady = false;
        private PowerManagementTypeEnum? _activePowerManagementType = null;
        private ushort? _minChSpotCurrent = null;
        private object _carReadyLock = new object();
        private bool _isCarReady = false;
        private bool _isCheckContactorRunning = false;
        private object _checkContactorLock = new object();
        private bool _isCheckContactorEnabled = false;
        private bool _contactorCheckCausedByCarReady = false;
        private Stopwatch _currentOver105PercentSince = new Stopwatch();
        private Stopwatch _currentOver110PercentSince = new Stopwatch();
        private Stopwatch _currentOver120PercentSince = new Stopwatch();
        private bool _wasContactorOnTheLastTime = true;
        private object _isProcessingTickLock = new object();
        private bool _isProcessingTick = false;
        private int _symetryFaultCount = 0;
        private object _lockVoltageMeterReadingTimerTick = new object();
        private bool _isVoltageMeterReadingTimerTickExecuting = false;
        private object _lockMeterReadingTimerTick = new object();
        private bool _isMeterReadingTimerTickExecuting = false;
        private bool _disposed = false;
        private bool _stateFlag;
        #endregion

        /// <summary>
        /// Delegate used to begin charging. The constructor points it at
        /// PrepareForCharging_Mennekes, and the autoreclosure thread calls it to restart a stopped
        /// session.
        /// </summary>
        public StartChargingMethod StartCharging;

        public Socket Socket
        {
            get
            {
                return _socket;
            }
            private set
            {
                _socket = value;
            }
        }
        /// <summary>
        /// The setter stores the session first and then reads this spot's settings by
        /// _chargingSpotIndex. When the session is non-null and the spot is not configured for
        /// three-phase power, CarPhases is forced to SinglePhase. For this reason
        /// _chargingSpotIndex must be set before any assignment, as the constructor does.
        /// </summary>
        public UserSession UserSession 
        {
            get
            {
                return _userSession;
            }
            set
            {
                _userSession = value;
                if (_userSession != null 
                    && !ChStatSettings.Current.ChargingSpots[this._chargingSpotIndex].IsChargingPowerThreePhase)
                    _userSession.CarPhases = Peripherals.ModbusCom.CarPhasesEnum.SinglePhase;
            }
        }

        /// <summary>
        /// Replacing the contactor here only swaps the field. The ContactorOn/Off/phase handlers
        /// attached in the constructor and _socketControllerStates still refer to the first
        /// contactor.
        /// </summary>
        public Contactor Contactor 
        {
            get
            {
                return _contactor;
            }
            set
            {
                this._contactor = value;
            }
        }

        public IMeterReadingManager MeterReadingManager { get => _meterReadingManager; set => _meterReadingManager = value; }

        public bool IsIgnoringSocketEvents
        {
            get
            {
                return this._isIgnoringSocketEvents;
            }
        }
        /// <summary>
        /// Setting this is the central status transition. A debug log and, under OCPP 1.6, a status
        /// notification happen only when the value actually changes. The field assignment, error
        /// timestamp, light updates and HasErrors cleanup run on every assignment.
        /// </summary>
        public ChargingStatusEnum ChargingStatus 
        {
            get
            {
                return _chargingStatus;
            }
            private set
            {
                // Comparing before assigning keeps repeated writes of the same status from sending
                // duplicate OCPP StatusNotification events.
                if (this._chargingStatus != value)
                {
                    Utils.Debug(_log, "ChargingStatus(socket {0}) = {1}",
                        this.Socket.SocketCode, value);
                    if (ChStatSettings.Current.MonitoringCommunicationProtocol 
                        == CentralSystemCommProtocolEnum.OCPP1_6)
                        MonitoringHelper.SendEventAsync(EventType.OcppStatusNotification,
                            this.Socket.SocketCode, "", value);
                }
                this._chargingStatus = value;
                if (this._chargingStatus == ChargingStatusEnum.HasErrors)
                {
                    this.chargingSpotHasErrorsTime = DateTime.Now;
                }
                // Light failures are logged and swallowed, so the HasErrors cleanup below still
                // runs even if the light signal or Bals lights throw.
                try
                {
                    this._lightSignal.UpdateStatus(this.Socket.SocketCode, this._chargingStatus);
                    if(this._balsSocketLights != null)
                        this._balsSocketLights.UpdateStatus(this._chargingStatus);
                }
                catch(Exception ex)
                {
                    _log.ErrorException("", ex); 
                }

                // On HasErrors, the stored current charging data for this socket is removed and
                // reporting is triggered. A reset is also scheduled when AutoRebootOnSocketError
                // is on, so each HasErrors assignment can restart these actions.
                if (this._chargingStatus == ChargingStatusEnum.HasErrors)
                {
                    // The error has been shown on the local and remote displays, hence it should now be cleared
                    StationState.Current.RemoveCurrentChargingData(this.Socket.SocketCode, _log);
                    Station.Instance.TriggerReportingTimer();

                    if (ChStatSettings.Current.AutoRebootOnSocketError)
                        Station.Instance.TriggerResetTimer();
                }
            }
        }
        public ProtectionStatusEnum ProtectionStatus 
        { 
            get
            {
                return _protectionStatus;
            }
            private set
            {
                _protectionStatus = value;
            } 
        }
        /// <summary>
        /// Uses the session's language when a session with a language exists, and the default
        /// language loaded at construction otherwise.
        /// </summary>
        private LanguageRes CurrentLanguage
        {
            get
            {
                if (this.UserSession != null
                    && this.UserSession.Language != null)
                    return this.UserSession.Language;
                return this._defaultLanguage;
            }
        }

        /// <summary>
        /// The same state object the contactor exposes. The constructor hands it to the meter
        /// reading manager registration.
        /// </summary>
        public SocketControllerStates SocketControllerStates { get => this._socketControllerStates; }
        public int LastSetMaxCurrent { get => this._lastSetMaxCurrent; private set => this._lastSetMaxCurrent = value; }
        public DateTime? LastSetMaxCurrentTimestamp { get => this._lastSetMaxCurrentTimestamp; private set => this._lastSetMaxCurrentTimestamp = value; }

        /// <summary>
        /// The order of steps matters. Socket is built before anything reads Socket.SocketCode, the
        /// contactor before its State is taken, and the meter manager before it is registered.
        /// Event handlers and timers are set up before a resumed session is rebuilt and before the
        /// DSM subscription.
        /// </summary>
        public ChargingSpot(ChStatSettings.ChSpotSettings settings, int chSpotIndex, bool hasProtectionHardware, Modbus modbus,
                ModbusListener modbusListener, LightSignal lightSignal)
        {
            // Field initializers run before this body, so this captures NotCharging. It is
            // compared at the end to decide whether the initial status still needs an OCPP
            // notification, because the setter only reports changes.
            ChargingStatusEnum chargingStatusBeforeRestart = this._chargingStatus;
            this._modbus = modbus;
            this._modbusListener = modbusListener;
            this._socketManufacturer = settings.SocketManufacturer;
            this._lightSignal = lightSignal;
            this._requiresAuthentication = ChStatSettings.Current.RequiresAuthentication;
            this._chargingSpotIndex = chSpotIndex;
            // Starts false. It is set to true only when a stored Schuko session for this socket is
            // found below.
            this.HasChargingSessionToResume = false;

            this.ProtectionStatus = ProtectionStatusEnum.Unknown;

            this._reservations = new List<Reservation>();

            // The spot passes itself and the listener to the socket. Every SocketCode read below
            // depends on this line running first.
            this.Socket = new Socket(settings, chSpotIndex, this, modbusListener,
                ChStatSettings.Current.IEC61851SlaveNumber);

            this._socketType = settings.SocketTypeEnum;
            this._maxCurrentRegister = settings.MaxCurrentRegister;
            this._maxCableCurrentRegister = settings.MaxCableCurrentRegister;

            // The contactor is bound to this spot's output register and phase configuration. Its
            // State object is then shared with the meter reading registration through
            // _socketControllerStates.
            this._contactor = new Contactor(chSpotIndex, this.Socket.SocketCode, settings.ContactorOutputRegister, this._modbus,
                modbusListener, settings.IsChargingPowerThreePhase);
            this._socketControllerStates = this.Contactor.State;
            // The default start routine. RCD autoreclosure later calls StartCharging, so it uses
            // whatever this delegate points to.
            this.StartCharging = this.PrepareForCharging_Mennekes;
            // Callbacks are registered by chSpotIndex, so the listener routes each slave's flag
            // changes, resets, current settings and tripping input to this spot's handlers.
            this._modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.CableInCarRequestEnd, this.CarReadyFlagChanged);
            this._modbusListener.AddIecResetMethodCall(chSpotIndex, this.HandleIecReset);
            this._modbusListener.AddSetCurrentMethodsCalls(chSpotIndex, SetSinglePhaseCurrent, SetCurrentOnInputLimit);
            this._modbusListener.AddRCDAndTripAutoreclosureCall(chSpotIndex, RCDTripAndAutoreclosure);
            this._meterCommunicationType = settings.MeterCommunicationTypeEnum;
            this._enableMaxCurrentChecking = settings.EnableMaxCurrentChecking;
            _log.Info("Socket {0} EnableMaxCurrentChecking = {1} EnableSocketLidLocking = {2}", this.Socket.SocketCode,
                    this._enableMaxCurrentChecking, settings.EnableSocketLidLocking);

            LoadProfileData loadProfileData = null;

            // Only these five meter types are handled. Any other value leaves MeterReadingManager
            // null and registers no meter with the listener.
            switch (settings.MeterCommunicationTypeEnum)
            {
                // The DLMS registration passes no CurrentTooHigh or ErrorReadingCurrent callbacks
                // and turns off max-current checking with zero own usage. It passes true where the
                // Modbus meters pass false.
                case MeterCommunicationType.DLMS:
                    {
                        this.MeterReadingManager = new DlmsMeterReadingManager(settings, Station.Instance);
                        this._modbusListener.AddMeterReadingManager(this.MeterReadingManager, 
                            settings.SocketCode, chSpotIndex, null,
                            null, false, 0f, 0, true, settings.IsChargingPowerThreePhase, this._socketControllerStates);
                    }
                    break;
                case MeterCommunicationType.ModbusOptical:
                    {

                        this.MeterReadingManager = new OpticalMeterReadingManager(settings, modbus);
                        this._modbusListener.AddMeterReadingManager(this.MeterReadingManager,
                            settings.SocketCode, chSpotIndex, this.CurrentTooHigh,
                            this.ErrorReadingCurrent, this._enableMaxCurrentChecking, settings.OwnUsageA, settings.OwnUsagePhase,
                            false, settings.IsChargingPowerThreePhase, _socketControllerStates);
                        
                    }
                    break;
                case MeterCommunicationType.ModbusDrs202m:
                    {
                        // Create DRS202m readings manager and the load profile worker
                        this.MeterReadingManager = new MeterReadingManagerDrs202m(settings, modbus);

                        // List.Find returns null when no stored profile matches this meter type,
                        // and the LoadProfileWorker is then created with null load profile data.
                        loadProfileData = StationState.Current.LoadProfileData.Find(lpData => lpData.MeterType == (ushort)MeterCommunicationType.ModbusDrs202m);
                        ((MeterReadingManagerDrs202m)this.MeterReadingManager).LoadProfileWorker = new LoadProfileWorker(this.MeterReadingManager, loadProfileData,
                            this.Socket.SocketCode);

                        this._modbusListener.AddMeterReadingManager(this.MeterReadingManager,
                            settings.SocketCode, chSpotIndex, this.CurrentTooHigh,
                            this.ErrorReadingCurrent, this._enableMaxCurrentChecking, settings.OwnUsageA, settings.OwnUsagePhase,
                            false, settings.IsChargingPowerThreePhase, this._socketControllerStates);
                        
                    }
                    break;
                case MeterCommunicationType.ModbusDrt301cII:
                    {
                        this.MeterReadingManager = new MeterReadingManagerDrt301cII(settings, modbus);

                        loadProfileData = StationState.Current.LoadProfileData.Find(lpData => lpData.MeterType == (ushort)MeterCommunicationType.ModbusDrt301cII);
                        ((MeterReadingManagerDrt301cII)MeterReadingManager).LoadProfileWorker = new LoadProfileWorker(MeterReadingManager, loadProfileData,
                            this.Socket.SocketCode);

                        this._modbusListener.AddMeterReadingManager(this.MeterReadingManager,
                            settings.SocketCode, chSpotIndex, this.CurrentTooHigh,
                            this.ErrorReadingCurrent, this._enableMaxCurrentChecking, settings.OwnUsageA, settings.OwnUsagePhase,
                            false, settings.IsChargingPowerThreePhase, this._socketControllerStates);
                        
                    }
                    break;
                case MeterCommunicationType.ModbusAlgodue:
                    {

                        this.MeterReadingManager = new MeterReadingManagerAlgodue(settings, modbus);

                        loadProfileData = StationState.Current.LoadProfileData.Find(lpData => lpData.MeterType == (ushort)MeterCommunicationType.ModbusAlgodue);
                        ((MeterReadingManagerAlgodue)this.MeterReadingManager).LoadProfileWorker = new LoadProfileWorker(this.MeterReadingManager, loadProfileData,
                            this.Socket.SocketCode);

                        this._modbusListener.AddMeterReadingManager(this.MeterReadingManager,
                            settings.SocketCode, chSpotIndex, this.CurrentTooHigh,
                            this.ErrorReadingCurrent, this._enableMaxCurrentChecking, settings.OwnUsageA, settings.OwnUsagePhase,
                            false, settings.IsChargingPowerThreePhase, this._socketControllerStates);
                        
                    }
                    break;
            }
            // The contactor's on, off and phase-change events drive this spot's handlers from here
            // on.
            this._contactor.ContactorOff += new EventHandler<ContactorOffEventArgs>(Contactor_ContactorOff);
            this._contactor.ContactorOn += new EventHandler(Contactor_ContactorOn);
            this._contactor.ContactorGainedAPhase += new EventHandler(Contactor_ContactorGainedAPhase);
            this._contactor.ContactorLostAPhase += new EventHandler(Contactor_ContactorLostAPhase);
            // A due time and period of Timeout.Infinite create these timers stopped. They run
            // only after being started elsewhere.
            this._chargingTimer = new System.Threading.Timer(this.ChargingTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
            this._meterReadingTimer = new Timer(this.MeterReadingTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
            // The only timer started at construction. Due time 0 reads voltages at once, then
            // every VoltageReadingInterval of 60000 ms.
            this._voltageReadingTimer = new Timer(this.VoltageReadingTimer_Tick, null, 0, VoltageReadingInterval);
            this._cablePlugOutTimer = new Timer(this.CablePluggedOutTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
            this._checkContactorTimer = new Timer(this.CheckContactorTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
            this._chargingScheduleTimer = new System.Threading.Timer(this.ChargingScheduleTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
            this._ocppMeterValueSampleTimer = new System.Threading.Timer(this.OcppMeterValueTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);

            if (this._socketManufacturer == SocketManufacturerEnum.Bals)
            {
                this._balsSocketLights = new BalsSocketLights(this.Socket.SocketCode, settings.SocketLightsRegister, this._modbus);
                this._balsSocketLights.UpdateStatus(this._chargingStatus);
            }
            
            // Check if the last charging session requires to be resumed
            if (this._requiresAuthentication)
            {
                if (settings.SocketTypeEnum == SocketType.Schuko
                    && StationState.Current.CurrentChargingData != null)
                {
                    CurrentChargingData ccd = StationState.Current.CurrentChargingData
                        .Where(session => session.UnexpectedStop == true
                            && session.SocketCode == Socket.SocketCode)
                        .FirstOrDefault();
                    if (ccd != null)
                    {
                        _log.Debug("Socket {0} has a charging session to resume", Socket.SocketCode);

                        // Assigning through the property applies the single-phase rule from the
                        // UserSession setter to the rebuilt session.
                        this.UserSession = new UserSession(this._requiresAuthentication);
                        this.UserSession.ChargingId = ccd.ChargingId;
                        this.UserSession.IsTemporaryChargingId = ccd.IsTemporaryChargingId;
                        this.UserSession.CardSerial = ccd.CardSerial;
                        this.UserSession.Language = LanguageRes.GetLanguage(ccd.CultureId);
                        // A stored reservation is rebuilt with only its id. Other reservation
                        // fields stay at their defaults.
                        if(ccd.ReservationId.HasValue)
                        {
                            this.UserSession.Reservation = new Reservation();
                            this.UserSession.Reservation.ReservId = ccd.ReservationId;
                        }
                        this.UserSession.StartMeterValue = ccd.StartMeterValue;
                        this.UserSession.UserId = ccd.UserId;
                        this.UserSession.IsTemporaryUserId = ccd.IsTemporaryUserId;
                        this.UserSession.UserIdentificationId = ccd.UserIdentificationId;

                        this.HasChargingSessionToResume = true;
                    }

                }
            }

            // The manager is fetched per socket code. Schedule changes then reach
            // DsmScheduleManager_SchedulesChanged for the rest of the spot's life.
            this._dsmScheduleManager = DsmScheduleManager.GetManager(settings.SocketCode);
            this._dsmScheduleManager.ScheduleChanged += new EventHandler(DsmScheduleManager_SchedulesChanged);

            // Report the initial status if it did not change during initialization
            if(this._chargingStatus == chargingStatusBeforeRestart
                && ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.OCPP1_6)
                MonitoringHelper.SendEventAsync(EventType.OcppStatusNotification,
                    this.Socket.SocketCode, "", this._chargingStatus);

            if (ChStatSettings.Current.EnableSelfTest)
                LaunchSelfTestTask();
        }

        /// <summary>
        /// objNewValue must be a boxed byte. Unboxing any other type, such as a boxed int, throws
        /// InvalidCastException before anything is logged.
        /// </summary>
        public void RCDTripAndAutoreclosure(object objNewValue)
        {
            byte newVal = (byte)objNewValue;

            bool normalOff = ChStatSettings.Current.DigitalIO.ProtectionTrippingNormallyOff;
            // The polarity comes from the digital IO settings. With ProtectionTrippingNormallyOff
            // true, 1 means tripping and 0 means OK. With it false, 0 means tripping and any
            // non-zero value means OK.
            bool isTripping = normalOff ? newVal > 0 : newVal == 0;

            string logText;
            logText = String.Format("Protection tripping: {0}, socket: {1}", isTripping, this.Socket.SocketCode);
            // Every input change is reported to monitoring, as OK or as tripping, whether or not
            // autoreclosure follows.
            if (!isTripping)
            {
                _log.Info(logText);
                MonitoringHelper.SendEvent(EventType.ProtectionStateOK, this.Socket.SocketCode, "Protection OK", this._chargingStatus);
            }
            else
            {
                _log.Warn(logText);

                MonitoringHelper.SendEvent(EventType.ProtectionStateFailed, this.Socket.SocketCode, "Protection tripping", this._chargingStatus);
            }

            // Autoreclosure starts only on a trip, only when enabled, and only when no cycle is
            // running or has finished. IsRunning is set before the thread starts, so a second trip
            // arriving meanwhile is ignored.
            if (isTripping
                    && ChStatSettings.Current.DigitalIO.RCDAutoreclosure
                    && !this._RCDAutoreclosureIsRunning
                    && !this._RCDAutoreclosureFinished)
            {
                _log.Info("RCDAutoreclosure started");
                this._RCDAutoreclosureIsRunning = true;
                // The wait can last minutes, so it runs on its own thread instead of the
                // listener's callback. IsBackground lets the process exit without waiting for it.
                Thread t = new Thread(() =>
                {
                    try
                    {
                        // Check if RCD tripped when the contactor was switched on only
                        if (ChargingStatus == ChargingStatusEnum.Charging)
                        {
                            // The wait and restart happen only when the stop succeeds. If it
                            // fails, the attempt is marked finished so it is not repeated.
                            if (StopCharging(true)
                                && !this._RCDAutoreclosureFinished)
                            {
                                // True when the stored reboot reason code matches one of the
                                // SystemRestartReason values. In that case the before-reboot delay
                                // setting is used instead of the normal one.
                                bool afterReboot = StationState.Current.RebootReasonCode.HasValue
                                    && Enum.GetValues(typeof(SystemRestartReason)).Cast<ushort>().Contains(
                                        StationState.Current.RebootReasonCode.Value);

                                // Both settings are minutes turned into milliseconds. For example,
                                // a setting of 2 sleeps 2 × 60000 = 120000 ms.
                                if(afterReboot)
                                    Thread.Sleep(ChStatSettings.Current.DigitalIO.RCDAutoreclosureBeforeRebootTimer * 60000);
                                else
                                   Thread.Sleep(ChStatSettings.Current.DigitalIO.RCDAutoreclosureTimer * 60000);

                                // The session is read after the wait, not before it. A null
                                // session (the cable was unplugged meanwhile) means there is nothing to restart.
                                UserSession ourUserSession = this.UserSession;
                                
                                if (ourUserSession != null)
                                {
                                    MonitoringHelper.SendEvent(EventType.RCDAutoreclosureStart, this.Socket.SocketCode,
                                        "RCD Autoreclosure Restart", this._chargingStatus);

                                    _log.Info("RCD Autoreclosure Socket {0} ChargingID {1} After Reboot {2}",
                                        Socket.SocketCode, ourUserSession.ChargingId, afterReboot);
                                    // The stopped session starts a new charging as a new session
                                    // would; a failed start cleans up after itself.
                                    _cablePlugOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    // Clearing ChargingEnded and setting NotCharging returns the
                                    // session to a fresh state before StartCharging. The status
                                    // setter also sends a status notification and updates the
                                    // lights for this change.
                                    ourUserSession.ChargingEnded = null;
                                    ChargingStatus = ChargingStatusEnum.NotCharging;
                                    StartCharging();
                                }
                                else
                                {
                                    _log.Error("Socket {0} Couldn't get start charging info", this.Socket.SocketCode);
                                }
                                // Whether or not a session was restarted, the cycle now counts as
                                // finished, so later trips log that autoreclosure will not start.
                                this._RCDAutoreclosureIsRunning = false;
                                this._RCDAutoreclosureFinished = true;
                            }
                            else if (!this._RCDAutoreclosureFinished)
                            {
                                // A failed stop leaves IsRunning set and marks the cycle finished,
                                // so no further autoreclosure is attempted.
                                _log.Error("RCDAutorecloseThread: StopCharging for socket {0} returned wrong value!", this.Socket.SocketCode);
                                this._RCDAutoreclosureFinished = true;
                            }
                        }
                        else
                        {
                            // A trip while not charging clears IsRunning but leaves Finished
                            // unset, so a later trip during charging can still start a cycle.
                            _log.Info("RCD ignored as recorded after the contactor was switched on/off");
                            this._RCDAutoreclosureIsRunning = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the cycle, including one from StopCharging or
                        // StartCharging, ends autoreclosure for good by setting Finished and
                        // clearing IsRunning.
                        _log.ErrorException("Exception while trying to start charging when Autoreclosure", ex);
                        this._RCDAutoreclosureFinished = true;
                        this._RCDAutoreclosureIsRunning = false;
                    }
                });
                t.IsBackground = true;
                t.Start();
            }
            else
            {
                // Logged for every call that does not start a cycle, including the non-tripping OK
                // reports.
                _log.Info("RCDAutoreclosure will not be started");
            }
        }
    }
}
