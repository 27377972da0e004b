/*
 * Runs the preparation phase before charging starts. It tracks whether a cable is in a socket and
 * whether the user has authenticated, in either order, and hands the prepared user session to a
 * charging spot once both are settled. Cable events, RFID or car-id authentication, arriving ISO
 * 15118 (HLC) sessions and two one-shot timers mostly serialize on the one _lockPFC monitor. They
 * share the PFC state, the cable status, the authentication list, the HLC communication state and
 * the orphan user session. Leaving NoPfc creates the user session and arms the expiry timer, and
 * returning to NoPfc discards them. After a cable goes in, either a matching 15118 session starts
 * charging through Start15118ChargingProcess, or the HLC timer falls back to basic IEC 61851
 * signalling through SwitchToLLC, which starts charging once authentication and socket checks
 * pass.
 */
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.IEC15118;
using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Owns the pre-charging workflow for the whole station and tracks one socket at a time in
    /// OrphanUserSession.PluggedInSocket, until the session is handed to a ChargingSpot and the
    /// object resets for the next user.
    /// </summary>
    public class PrepareForCharging : IDisposable
    {
        /// <summary>
        /// Payload of AuthenticationSuccessful; IdentificationId is passed through as received and
        /// may be null.
        /// </summary>
        public class AuthenticationEventArgs : EventArgs
        {
            public AuthenticationTypeEnum Type { get; set; }
            public int UserId { get; set; }
            public int? IdentificationId { get; set; }
        }
        /// <summary>
        /// Outcome of AuthenticateUser; UserId stays 0 on every failure path and is set only
        /// together with WasSuccessful = true.
        /// </summary>
        public class AuthenticateUserResult
        {
            public bool WasSuccessful = false;
            public Int32 UserId = 0;
        }

        /// <summary>
        /// Callback type for the lid lock and unlock actions given to the constructor; either may
        /// be null, and then that lid step is skipped.
        /// </summary>
        public delegate void SocketLidLockingMethod();

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Current preparation phase; it is written through the State property so the entry and
        /// exit side effects run, and it is read directly inside the lock.
        /// </summary>
        private PfcStateEnum _state = PfcStateEnum.NoPfc;

        /// <summary>
        /// Measures the time since the PFC left NoPfc; HasTimeExpired and PfcTimer_Tick compare its
        /// Elapsed against PrepForChargingExpiredTime.
        /// </summary>
        private Stopwatch _startOfPFC = new Stopwatch();
        /// <summary>
        /// Monitor guarding all PFC state. C# lock is reentrant on the same thread, and the nested
        /// calls rely on that: the State setter inside other locked methods, Reset inside
        /// AuthenticateUser, and AuthenticateUser inside CablePluggedInCar.
        /// </summary>
        object _lockPFC = new object();
        /// <summary>
        /// One-shot expiry timer: it is armed when the PFC starts and re-armed for the remaining
        /// time by PfcTimer_Tick. Every Change call passes Timeout.Infinite as the period, so it
        /// never repeats by itself.
        /// </summary>
        private Timer _pfcTimer;
        /// <summary>
        /// Maximum length of one preparation attempt, built from whole seconds.
        /// </summary>
        private TimeSpan PrepForChargingExpiredTime;
        private SocketLidLockingMethod _methodToLockTheLids;
        private SocketLidLockingMethod _methodToUnlockTheLids;

        /// <summary>
        /// Per-type authentication attempts for the current PFC, at most one entry per type through
        /// the lookups below; IsAuthenticated asks it for a successful entry.
        /// </summary>
        private AuthenticationList _authenticationList = new AuthenticationList();
        /// <summary>
        /// The 15118 session bound to the socket under preparation; null when none has arrived or
        /// after ResetHlcSession.
        /// </summary>
        private CommunicationSession _currentHlcSession = null;
        /// <summary>
        /// One-shot timer armed whenever a cable is registered; unless a matching 15118 session
        /// stops it first, HlcTimeout falls back to LLC.
        /// </summary>
        private Timer _hlcTimer;
        /// <summary>
        /// Overwritten in the constructor: 20000 ms with IEC 15118 enabled, otherwise 1 ms.
        /// </summary>
        private int HlcTimeoutMs = 60000;
        /// <summary>
        /// Progress of high-level communication for the current cable; a new 15118 session is
        /// accepted only while this is WaitingForFirstRequest.
        /// </summary>
        private HlcStateEnum _hlcCommState = HlcStateEnum.WaitingForFirstRequest;
        private HighLevelCommSessionManager _hlcManager;
        private Station _station = null;

        /// <summary>
        /// When false, plugging in a cable authenticates automatically with the configured
        /// free-charging card number.
        /// </summary>
        private bool _requiresAuthentication = true;

        public event EventHandler<AuthenticationEventArgs> AuthenticationSuccessful;
        /// <summary>
        /// Raises AuthenticationSuccessful with the type, user id and identification id of a
        /// successful attempt; nothing happens when no handler is attached.
        /// </summary>
        private void OnAuthenticationSuccessful(AuthenticationTypeEnum type, int userId, int? identificationId)
        {
            if (AuthenticationSuccessful != null)
                AuthenticationSuccessful(this, new AuthenticationEventArgs() 
                { 
                    Type = type, 
                    UserId = userId, 
                    IdentificationId = identificationId 
                });
        }

        /// <summary>
        /// prepForChargingExpiredTime is in seconds. Both timers are created disarmed
        /// (Timeout.Infinite) and are armed only by later state changes.
        /// </summary>
        internal PrepareForCharging(int prepForChargingExpiredTime, HighLevelCommSessionManager hlcManager, Station station, SocketLidLockingMethod methodToLockTheLids, SocketLidLockingMethod methodToUnlockTheLids, bool requiresAuthentication)
        {
            PrepForChargingExpiredTime = new TimeSpan(0, 0, prepForChargingExpiredTime);
            _pfcTimer = new Timer(PfcTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);

            _hlcTimer = new Timer(HlcTimeout, null, Timeout.Infinite, Timeout.Infinite);
            _hlcManager = hlcManager;
            // Undone in Dispose; the handler accepts 15118 sessions only while a cable waits for
            // its first request.
            _hlcManager.NewSession += new EventHandler<HighLevelCommSessionManager.NewSessionEventArgs>(HlcManager_NewSession);

            _station = station;

            _methodToLockTheLids = methodToLockTheLids;
            _methodToUnlockTheLids = methodToUnlockTheLids;

            _requiresAuthentication = requiresAuthentication;

            // Starts with no user session and runs the lock-lids callback, so the lids begin
            // locked.
            SetUserSessionToNull();

            // The HLC timeout is chosen once, from the settings current at construction. With
            // 15118 disabled, the 1 ms wait lets HlcTimeout run as soon as the cable handler
            // releases the lock, switching straight to LLC.
            if (ChStatSettings.Current.EnableIEC15118) HlcTimeoutMs = 20000;
            else HlcTimeoutMs = 1;
        }

        /// <summary>
        /// Applies a new authentication requirement and abandons any preparation in progress,
        /// including resetting the live 15118 session. CreateNewUserSession reads the flag, so the
        /// change takes effect for the session created on the next PFC start.
        /// </summary>
        internal void HandleConfigUpdate(ChStatSettings settings)
        {
            _requiresAuthentication = settings.RequiresAuthentication;
            Reset("Config has changed", true);
        }

        /// <summary>
        /// Handles a cable inserted into a socket. It ignores a broken socket and a second cable
        /// while one is already registered, advances the PFC state according to whether
        /// authentication came first, and arms the HLC timer so that either a 15118 session or the
        /// LLC fallback follows.
        /// </summary>
        internal void CablePluggedInCar(Socket socket)
        {
            _log.Debug("PrepareForCharging.CablePluggedInCar - SocketCode:" + socket.SocketCode);
            try
            {
                lock (_lockPFC)
                {
                    // The status is read once here and passed to the helpers that pick the LCD
                    // message.
                    ChSpotStatus spotStatus = socket.ChargingSpot.GetChSpotStatus();

                    // A NotWorking socket only gets a message; the PFC state and cable status stay
                    // untouched.
                    if (spotStatus.Status == ChSpotAvailabilityEnum.NotWorking)
                    {
                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_SocketNotWorking, socket.SocketCode);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }
                    // CableIn means a socket is already under preparation, so the event is
                    // dropped, either as a repeat for the same socket or as a second socket.
                    if (CableStatus == CableStatus.CableIn)
                    {
                        if (OrphanUserSession.PluggedInSocket == socket)
                        {
                            /*The only code that sets CableStatus to CableIn is in this method
                             * One reason would be: communication monitoring (the app might miss the CablePlugInOut event)
                             * Another reason would be: a bug
                             */
                            _log.Warn("For some reason we got PrepareForCharging.CablePluggedInCar on socket {0}, but the cable was already in that socket", socket.SocketCode);
                            return;
                        }
                        else
                        {
                            _log.Info("We got PrepareForCharging.CablePluggedInCar on socket {0}, but the PFC session is already active on socket {1}. Will ignore the new cable.", socket.SocketCode, OrphanUserSession.PluggedInSocket.SocketCode);
                            return;
                        }
                    }
                    // Must precede the switch: AuthenticateUser treats a repeated successful RFID
                    // login as a cancel only while the cable status is below CableIn.
                    CableStatus = CableStatus.CableIn;
                    _log.Debug("PrepareForCharging.CablePluggedInCar _state:" + _state);
                    switch (_state)
                    {
                        case PfcStateEnum.NoPfc:
                            // Leaving NoPfc creates the user session and arms the expiry timer, so
                            // this must run before PluggedInSocket is assigned on the next line.
                            State = PfcStateEnum.CableFirst;
                            OrphanUserSession.PluggedInSocket = socket;
                            HlcCommState = HlcStateEnum.WaitingForFirstRequest;
                            // Arms the one-shot HLC wait; HlcManager_NewSession stops it,
                            // otherwise HlcTimeout fires after HlcTimeoutMs.
                            _hlcTimer.Change(HlcTimeoutMs, Timeout.Infinite);

                            bool isAuthenticated = false;
                            // Free charging authenticates with the configured card number.
                            // HlcCommState was just set to WaitingForFirstRequest, so
                            // StartChargingIfAppropriate cannot start charging here. SwitchToLLC
                            // or the 15118 session picks up the successful authentication later.
                            if (!_requiresAuthentication)
                            {
                                AuthenticateUserResult result = AuthenticateUser(AuthenticationTypeEnum.RfidCard, ChStatSettings.Current.CardNumberForFreeCharging);
                                isAuthenticated = result.WasSuccessful;
                                if (!result.WasSuccessful)
                                    MonitoringHelper.SendEvent(EventType.AuthenticationFailedDuringSystemBoot, "", "Authentication with card number for FREE CHARGING (" + ChStatSettings.Current.CardNumberForFreeCharging + ") failed.", null);
                                else StartChargingIfAppropriate(result);
                            }

                            // Without a successful authentication, the LCD asks the user to log in
                            // for this socket.
                            if (!isAuthenticated)
                            {
                                HandleCableInNoAuth(socket, spotStatus);
                            }

                            break;
                        // An authentication was started but has not succeeded, so the cable is
                        // treated as arriving first.
                        case PfcStateEnum.AuthFirst:
                            State = PfcStateEnum.CableFirst;
                            OrphanUserSession.PluggedInSocket = socket;
                            HlcCommState = HlcStateEnum.WaitingForFirstRequest;
                            _hlcTimer.Change(HlcTimeoutMs, Timeout.Infinite);

                            HandleCableInNoAuth(socket, spotStatus);
                            break;
                        
                        // Authentication already succeeded and the station was waiting for a
                        // cable, so reservations and free spots are checked for this socket.
                        case PfcStateEnum.AuthComplete_CableRequested:
                            State = PfcStateEnum.AuthComplete_CableIn;
                            OrphanUserSession.PluggedInSocket = socket;
                            HlcCommState = HlcStateEnum.WaitingForFirstRequest;
                            _hlcTimer.Change(HlcTimeoutMs, Timeout.Infinite);

                            HandleAuthCompleteThenCableIn(socket, spotStatus);
                            break;
                        // The cable was unplugged earlier; IsAuthenticated decides whether the
                        // returning cable resumes an authenticated or an unauthenticated
                        // preparation.
                        case PfcStateEnum.CableRequested:
                            if (IsAuthenticated())
                            {
                                State = PfcStateEnum.AuthComplete_CableIn;
                                OrphanUserSession.PluggedInSocket = socket;
                                HlcCommState = HlcStateEnum.WaitingForFirstRequest;
                                _hlcTimer.Change(HlcTimeoutMs, Timeout.Infinite);

                                HandleAuthCompleteThenCableIn(socket, spotStatus);
                            }
                            else
                            {
                                State = PfcStateEnum.CableFirst;
                                OrphanUserSession.PluggedInSocket = socket;
                                HlcCommState = HlcStateEnum.WaitingForFirstRequest;
                                _hlcTimer.Change(HlcTimeoutMs, Timeout.Infinite);

                                HandleCableInNoAuth(socket, spotStatus);
                            }
                            break;
                        // A cable is already registered for this PFC, which the CableStatus check
                        // above should have stopped. The case is logged, and PluggedInSocket is
                        // pointed at the socket from this event.
                        case PfcStateEnum.AuthComplete_CableIn:
                        case PfcStateEnum.CableFirst:
                            if (OrphanUserSession == null)
                                Utils.Error(_log, "We got CablePluggedInCar, but Pfc state is " + _state + " Also, OrphanUserSession is null!");
                            else if (OrphanUserSession.PluggedInSocket == null)
                                Utils.Error(_log, "We got CablePluggedInCar, but Pfc state is " + _state + ". Also, OrphanUserSession.PluggedInSocket is null!");
                            else if (OrphanUserSession.PluggedInSocket == socket)
                                Utils.Error(_log, "PFC state was {0} on socket {1} and yet cable was just plugged in this socket. How is this possible?", _state, OrphanUserSession.PluggedInSocket.SocketCode);
                            else
                                Utils.Error(_log, "PFC state was {0} on socket {1} and then someone plugged the cable in the socket {2}. Ignoring the cable in socket {1}", _state, OrphanUserSession.PluggedInSocket.SocketCode, socket.SocketCode);
                            OrphanUserSession.PluggedInSocket = socket;
                            break;
                        // Same handling while a 15118 session is running: only the recorded socket
                        // changes, and the session itself is not reset.
                        case PfcStateEnum.StartedHLC:
                            if (OrphanUserSession == null)
                                Utils.Error(_log, "We got CablePluggedInCar, but Pfc state is " + _state + " Also, OrphanUserSession is null!");
                            else if (OrphanUserSession.PluggedInSocket == null)
                                Utils.Error(_log, "We got CablePluggedInCar, but Pfc state is " + _state + ". Also, OrphanUserSession.PluggedInSocket is null!");
                            else if (OrphanUserSession.PluggedInSocket == socket)
                                Utils.Error(_log, "PFC state was {0} on socket {1} and yet cable was just plugged in this socket. How is this possible?", _state, OrphanUserSession.PluggedInSocket.SocketCode);
                            else
                                Utils.Error(_log, "PFC state was {0} on socket {1} and then someone plugged the cable in the socket {2}. Ignoring the cable in socket {1}", _state, OrphanUserSession.PluggedInSocket.SocketCode, socket.SocketCode);
                            OrphanUserSession.PluggedInSocket = socket;
                            break;

                        // While waiting for authentication in LLC mode, only the recorded socket
                        // is updated.
                        case PfcStateEnum.LLCAuthenticationRequested:
                            OrphanUserSession.PluggedInSocket = socket;
                            break;
                        default:
                            Utils.Error(_log, "Unknown PFC state: " + _state.ToString());
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Starts IEC 61851 charging after a successful authentication, but only when HLC has
        /// already given way to LLC. In the other HLC states, the 15118 session or a later
        /// SwitchToLLC does the start. ShouldStartChargingAfterAuthentication runs first in every
        /// case, because it also writes the LCD prompts and stores the reservation on the session.
        /// </summary>
        internal void StartChargingIfAppropriate(AuthenticateUserResult authentication)
        {
            if (!authentication.WasSuccessful)
                return;

            if (ShouldStartChargingAfterAuthentication(OrphanUserSession.PluggedInSocket, authentication.UserId))
            {
                if (_hlcCommState == HlcStateEnum.SwitchedToLlc)
                {
                    Start61851ChargingProcess();
                }
            }
        }


        /// <summary>
        /// Handles a cable removed from any socket. If it is the socket under preparation, the PFC
        /// keeps its authentication and goes back to waiting for a cable. If the socket belongs to
        /// a charging spot with an active session, the spot is told instead.
        /// </summary>
        internal void CablePluggedOut(Socket socket)
        {
            _log.Debug("PrepareForCharging.CablePluggedOut " + socket.SocketCode + ", _state: " + _state.ToString());
            try
            {
                lock (_lockPFC)
                {
                    // Cleared unconditionally, so a later insertion in any socket passes the
                    // CableIn check in CablePluggedInCar.
                    CableStatus = CableStatus.NoActivity;
                    if (State != PfcStateEnum.NoPfc && OrphanUserSession != null && OrphanUserSession.PluggedInSocket == socket)
                    {
                        OrphanUserSession.PluggedInSocket = null;
                        RespondToCablePluggedOut();
                    }
                    else
                    {
                        // An unplug from a socket not tied to the PFC, with no charging session on
                        // that spot, still triggers the PFC response when the PFC has no socket
                        // recorded.
                        if (socket.ChargingSpot.UserSession == null)
                        {
                            if (OrphanUserSession != null && OrphanUserSession.PluggedInSocket == null)
                            {
                                RespondToCablePluggedOut();
                            }
                        }
                        else
                        {
                            // The spot owns a running user session, so it handles the unplug
                            // itself.
                            socket.ChargingSpot.CableUnplugged();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Moves a cable-present state back to the matching cable-requested state, drops the HLC
        /// session and prompts for a new cable. States that had no cable return early, without
        /// touching HLC or the LCD.
        /// </summary>
        private void RespondToCablePluggedOut()
        {
            bool isAuthenticated = IsAuthenticated();
            switch (_state)
            {
                case PfcStateEnum.NoPfc:
                case PfcStateEnum.AuthFirst:
                case PfcStateEnum.AuthComplete_CableRequested:
                case PfcStateEnum.CableRequested:
                    return;
                // The user keeps the login; only the cable is requested again.
                case PfcStateEnum.AuthComplete_CableIn:
                    State = PfcStateEnum.AuthComplete_CableRequested;
                    break;
                case PfcStateEnum.CableFirst:
                    State = PfcStateEnum.CableRequested;
                    break;
                // The earlier login decides the state: if the user logged in by RFID during
                // StartedHLC, the result is AuthComplete_CableRequested, otherwise CableRequested.
                case PfcStateEnum.LLCAuthenticationRequested:
                case PfcStateEnum.StartedHLC:
                    if (isAuthenticated)
                        State = PfcStateEnum.AuthComplete_CableRequested;
                    else
                        State = PfcStateEnum.CableRequested;
                    break;
                default:
                    _log.Error("Unknown _state: " + _state.ToString());
                    break;
            }
            // The live 15118 session is reset too, since its cable is gone, and acceptance of a
            // new first request is re-armed.
            ResetHlcSession("Cable plugged out", true);
            HlcCommState = HlcStateEnum.WaitingForFirstRequest;
            string message = "";
            // Authenticated users are asked only for the cable; others are also offered to log in.
            if (isAuthenticated)
                message = _station.CurrentLanguage.FullLcd_PlugInCable;
            else
                message = _station.CurrentLanguage.FullLcd_PlugInCableOrLogin;
            LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, message);

        }
        

        /* HandleCableInNoAuth
         * This methods implements LogicStation.CablePluggedin.Actions.IfAuthIsRequired.DoNotAuthenticated
         */
        private void HandleCableInNoAuth(Socket socket, ChSpotStatus status)
        {
            // Picks the LCD prompt from the socket's availability: a login request on a free
            // socket, reservation details on a reserved one, and an error for any in-use status.
            // Exceptions are logged, and the LCD then keeps its previous text.
            try
            {
                string msg = "";
                switch (status.Status)
                {
                    case ChSpotAvailabilityEnum.Available:
                        msg = string.Format(_station.CurrentLanguage.FullLcd_LoginToEnableSocketX, socket.SocketCode);
                        break;
                    case ChSpotAvailabilityEnum.ReservedAvailable:
                        // A single-spot station passes only the reservation data to the message;
                        // stations with more spots also pass the socket code.
                        if(Station.NrOfChSpots == 1)
                            msg = string.Format(_station.CurrentLanguage.FullLcd_SocketReservedAvailable, status.AdditionalData);
                        else
                            msg = string.Format(_station.CurrentLanguage.FullLcd_SocketReservedAvailable, socket.SocketCode, status.AdditionalData);
                        break;
                    case ChSpotAvailabilityEnum.ReservedBlocked:
                        msg = string.Format(_station.CurrentLanguage.FullLcd_SocketReservedBlocked, socket.SocketCode);
                        break;
                    // Any other status means the socket is busy before a login; this is reported
                    // to monitoring and the user is asked to try again.
                    default:
                        string m = "This state shouldn't be possible: User plugged in the cable, but hasn't authenticated yet & socket is already in use - status code: " + status.Status;
                        Utils.Error(_log, m);
                        MonitoringHelper.SendEvent(EventType.SocketErrorTryAgain, socket.SocketCode, m, null);
                        msg = _station.CurrentLanguage.FullLcd_SocketErrorTryAgain;
                        break;
                }
                LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, msg);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /* HandleAuthCompleteThenCableIn
         * This methods implements LogicStation.CablePluggedin.Actions.IfAuthIsRequired.OrAlreadyAuthenticated
         */
        private void HandleAuthCompleteThenCableIn(Socket socket, ChSpotStatus status)
        {
            // Reads OrphanUserSession.UserId.Value, so it expects an authenticated session; both
            // call sites in CablePluggedInCar come here only after a successful authentication is
            // recorded.
            try
            {
                bool startCharging = false;

                // A reservation fixes the socket: charging may start only in the reserved socket.
                // Without one, any available charging spot lets charging proceed.
                Reservation reservation = _station.GetActiveReservationForUser(OrphanUserSession.UserId.Value);
                if (reservation != null)
                {
                    OrphanUserSession.Reservation = reservation;
                    // A reservation whose id is 0 is removed from this socket's charging spot
                    // before the socket comparison.
                    if (reservation.ReservId == 0 && reservation.ReservId != null)
                        socket.ChargingSpot.RemoveReservation(reservation);
                    if (reservation.SocketCode == socket.SocketCode)
                    {
                        startCharging = true;
                    }
                    else
                    {
                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_PlugCableInReservedSocket, reservation.SocketCode);
                    }
                }
                else
                {
                    // No reservation and no available spot: the PFC is reset (including HLC), and
                    // a monitoring event is queued but not sent.
                    List<ChargingSpot> freeChargingSpots = _station.GetAvailableChargingSpots();
                    if (freeChargingSpots.Count == 0)
                    {
                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_AllSocketsTaken);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        Reset("user doesn't have a reservation and no charging spots are available", true);
                        MonitoringHelper.QueueEventWithoutSending(EventType.AuthenticationWithoutFreeSocket, socket.SocketCode);
                        return;
                    }
                    else
                    {
                        startCharging = true;
                    }
                }
                // The start is deferred unless LLC is already active; in 15118 mode the HLC
                // session calls Start15118ChargingProcess later.
                if (startCharging)
                {
                    OrphanUserSession.PluggedInSocket = socket;
                    if (_hlcCommState == HlcStateEnum.SwitchedToLlc)
                        Start61851ChargingProcess();
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }



        /// <summary>
        /// Callback given to the 15118 session; once the user is authenticated, the LCD shows that
        /// the station is waiting for the car.
        /// </summary>
        public void WaitingForChargingStatusReq()
        {
            if (IsAuthenticated())
                LcdHelper.WriteFullScreen(
                        _station.CurrentLanguage.CultureName,
                        _station.CurrentLanguage.FullLcd_WaitingForCarReady); 
        }

        /// <summary>
        /// Callback from the 15118 session when the car asks to charge. It moves the user session
        /// onto the charging spot, resets the PFC without resetting the live 15118 session, and
        /// reports the outcome as an AC EVSE status. Any exception leaves PowerSwitchClosed false
        /// and the notification at StopCharging.
        /// </summary>
        public AC_EVSEStatusType Start15118ChargingProcess(bool isEvReadyToCharge)
        {
            lock (_lockPFC)
            {
                EVSENotificationType evseNotification = EVSENotificationType.StopCharging;
                bool powerSwitchClosed = false;

                try
                {
                    ChargingSpot chargingSpot = OrphanUserSession.PluggedInSocket.ChargingSpot;
                    // The user session must take the 15118 session and reach the charging spot
                    // before Reset, because Reset drops the PFC's own reference to the user
                    // session.
                    OrphanUserSession.CommSession15118 = _currentHlcSession;
                    OrphanUserSession.CommSession15118.SetStopChargingMethod(chargingSpot.StopCharging);

                    chargingSpot.UserSession = OrphanUserSession;
                    // With false, the PFC handlers are detached and _currentHlcSession is cleared,
                    // but the session object is not reset. By then the user session reference is
                    // already null, so CommSession15118 on the handed-over session stays set.
                    Reset("Start15118ChargingProcess", false);

                    // Only a closed power switch changes the notification to None.
                    powerSwitchClosed = chargingSpot.StartCharging_15118();
                    if (powerSwitchClosed)
                        evseNotification = EVSENotificationType.None;
                    //else still set to StopCharging

                }
                catch (Exception e)
                {
                    _log.ErrorException("Exception is preventing start of charging", e);
                    
                }
                AC_EVSEStatusType evseStatus = new AC_EVSEStatusType()
                {
                    PowerSwitchClosed = powerSwitchClosed,
                    RCD = false,
                    NotificationMaxDelay = 0,
                    EVSENotification = evseNotification
                };
                return evseStatus;
            }
        }

        /// <summary>
        /// Starts basic IEC 61851 charging on the recorded socket. It hands the user session to the
        /// spot, resets the PFC without resetting a 15118 session object, then starts charging. It
        /// expects OrphanUserSession and its PluggedInSocket to be set.
        /// </summary>
        private void Start61851ChargingProcess()
        {
            lock (_lockPFC)
            {
                ChargingSpot chargingSpot = OrphanUserSession.PluggedInSocket.ChargingSpot;
                _log.Debug("Start61851ChargingProcess called on socket {0}", chargingSpot.Socket.SocketCode);
                chargingSpot.UserSession = OrphanUserSession;
                Reset("Start61851ChargingProcess started", false);
                chargingSpot.StartCharging();
            }

        }

        /// <summary>
        /// Also passed to each accepted 15118 session as its authentication check.
        /// </summary>
        public bool IsAuthenticated()
        {
            if (_authenticationList.GetFirstSuccessful() == null)
                return false;

            return true;
        }

        /// <summary>
        /// Authenticates one credential, an RFID card or a car id, against the central system. It
        /// registers the attempt (moving NoPfc to AuthFirst), treats a repeat RFID tap as a cancel,
        /// queries the configured protocol, records the outcome and copies the user data into the
        /// session. It succeeds only on an OK or station-offline answer; out of order, exceptions
        /// and error answers all give WasSuccessful false.
        /// </summary>
        internal AuthenticateUserResult AuthenticateUser(AuthenticationTypeEnum authenticationType, string cardIdentifier)
        {
            AuthenticateUserResult result = new AuthenticateUserResult() { WasSuccessful = false };
            
            try
            {
                // Checked before and after the remote call, since the station can go out of order
                // while the call is pending.
                if (_station.IsOutOfOrder)
                    return result;

                lock (_lockPFC)
                {
                    Authentication authentication = _authenticationList.GetByType(authenticationType);
                    if (authentication == null)
                    {
                        // Creates the entry and, from NoPfc, moves to AuthFirst, which creates the
                        // OrphanUserSession used below.
                        authentication = AddAuthenticationAndStartPfc(authenticationType, cardIdentifier);
                    }
                    if (authentication == null)
                        throw new ApplicationException("Could not get authentication for type " + authenticationType.ToString());

                    try
                    {
                        // A second successful RFID tap before any cable is in cancels the login:
                        // the session's reservation is released and the PFC is reset.
                        if (authenticationType == AuthenticationTypeEnum.RfidCard && authentication.Status == AuthenticationStatusEnum.Success && CableStatus < CableStatus.CableIn)
                        {
                            LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_AuthenticationCancelled);
                            LcdHelper.TurnOnHalfScreenDisplay();

                            _station.RemoveReservation(OrphanUserSession.Reservation);

                            Reset("authentication cancelled by user", true);
                            result.WasSuccessful = false;
                            return result;

                        }
                        // Car ids can arrive more than once in a 15118 session; an id already
                        // verified is accepted without another remote call.
                        if (authenticationType == AuthenticationTypeEnum.CarId && authentication.Status == AuthenticationStatusEnum.Success)
                        {
                            _log.Info("CarId was already successfuly verified for this session. Will not try to verify again.");
                            result.WasSuccessful = true;
                            return result;
                        }
                        
                        // Marks the attempt Verifying, which IsRfidAuthenticationInProgress
                        // reports for RFID.
                        AuthenticationVerifying(authenticationType);
                        OrphanUserSession.CardSerial = cardIdentifier;
                        if (authenticationType == AuthenticationTypeEnum.RfidCard)
                        {
                            MonitoringHelper.QueueEventWithoutSending(EventType.UserLogInWithRFID);
                        }
                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_WaitForAuthentication);

                        UserAuthOnResponse authResult = null;
                        string socketCode = "";
                        if (OrphanUserSession.PluggedInSocket != null)
                            socketCode = OrphanUserSession.PluggedInSocket.SocketCode;
                        Exception e = null;
                        UserAuthOnResponseErrorEnum responseError = UserAuthOnResponseErrorEnum.AuthResponseIsNull;
                        try
                        {
                            // Only the two listed protocols make a call; for any other protocol,
                            // authResult stays null before it is classified.
                            switch (ChStatSettings.Current.MonitoringCommunicationProtocol)
                            {
                                case CentralSystemCommProtocolEnum.Zenvibex1_0:
                                    authResult = MonitoringHelper.AuthenticateUser(cardIdentifier, socketCode, "RFID");
                                    break;
                                case CentralSystemCommProtocolEnum.OCPP1_6:
                                    authResult = MonitoringHelper.OCPP1_6_Authorize(cardIdentifier); 
                                    break;
                            }
                            e = null;
                            responseError = Utils.GetUserAuthOnResponseErrorEnum(_log, authResult);
                        }
                        catch (Exception ex1)
                        {
                            e = ex1;
                        }

                        
                        // A thrown call counts as a communication error, not a rejection: the
                        // status becomes WsCommunicationError and the LCD says the login cannot be
                        // checked.
                        if (e != null)
                        {
                            _log.ErrorException("Exception happened during authorization: ", e);
                            AuthenticationWsCommError(authenticationType);
                            LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_CantAuthenticate);
                            LcdHelper.TurnOnHalfScreenDisplay();
                            result.WasSuccessful = false;
                            return result;
                        }

                        if (_station.IsOutOfOrder)
                        { 
                            result.WasSuccessful = false;
                            return result; 
                        }

                        // OK_StationIsOffline also counts as success, but the user id is then
                        // marked temporary.
                        if (responseError != UserAuthOnResponseErrorEnum.OK_0 && responseError != UserAuthOnResponseErrorEnum.OK_StationIsOffline)
                        {
                            // A null response is recorded as a communication error, anything else
                            // as a failed login; both get their message from
                            // HandleAuthenticationError.
                            if (responseError == UserAuthOnResponseErrorEnum.AuthResponseIsNull)
                                AuthenticationWsCommError(authenticationType);
                            else
                                AuthenticationFailed(authenticationType);

                            HandleAuthenticationError(responseError);

                            LcdHelper.TurnOnHalfScreenDisplay();
                            result.WasSuccessful = false;
                            return result;
                        }


                        // A missing user id becomes 0 in the result and in the authentication
                        // entry, while OrphanUserSession.UserId keeps the nullable value.
                        int userId = authResult.UserId ?? 0;

                        bool isTemporary = false;
                        if (responseError == UserAuthOnResponseErrorEnum.OK_StationIsOffline)
                            isTemporary = true;

                        // Marks success, unlocks the lids and raises AuthenticationSuccessful
                        // before the session fields below are filled in.
                        AuthenticationSuccess(authenticationType, userId, authResult.UserIdentificationId, isTemporary);
                        result.WasSuccessful = true;
                        result.UserId = userId;
                        
                        //we set _orphanUserSession.PluggedInSocket in CablePluggedInCar
                        OrphanUserSession.FirstName = authResult.Name;
                        OrphanUserSession.UserId = authResult.UserId;
                        OrphanUserSession.IsTemporaryUserId = isTemporary;
                        OrphanUserSession.UserIdentificationId = authResult.UserIdentificationId;
                        OrphanUserSession.Language = LanguageRes.GetLanguage(authResult.UICulture);  
                        

                        // A login without a cable moves AuthFirst or CableRequested to
                        // AuthComplete_CableRequested; with a cable present, the caller decides
                        // whether to start.
                        if (OrphanUserSession.PluggedInSocket == null)
                        {
                            if (_state == PfcStateEnum.AuthFirst || _state == PfcStateEnum.CableRequested)
                                State = PfcStateEnum.AuthComplete_CableRequested;
                            else
                                _log.Warn("Don't know what to do - OrphanUserSession.PluggedInSocket == null and State = {0}", _state.ToString());
                        }

                    }
                    catch (Exception e1)
                    {
                        // An exception after the attempt was registered is recorded as a
                        // communication error for that type.
                        _log.ErrorException("", e1);
                        AuthenticationWsCommError(authenticationType);
                    }

                    if (_station.IsOutOfOrder)
                    { return result; }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            return result;
        }

        /// <summary>
        /// Returns the PFC to NoPfc. It discards the user session (locking the lids), all
        /// authentications and the cable status, and detaches the 15118 session. With
        /// resetHlcSession false the session object itself keeps running, which is how the charging
        /// start paths hand it over.
        /// </summary>
        internal void Reset(string reason, bool resetHlcSession)
        {
            try
            {
                lock (_lockPFC)
                {

                    _log.Info("PrepareForCharging.Reset due to {0}", reason);
                    State = PfcStateEnum.NoPfc;
                    SetUserSessionToNull();
                    _authenticationList.Clear();


                    ResetHlcSession("PFC was reset due to " + reason, resetHlcSession);
                    HlcCommState = HlcStateEnum.WaitingForFirstRequest;
                    CableStatus = CableStatus.NoActivity;
                }
            }
            catch(Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Queues an unsuccessful-authentication event and picks the LCD text for the error code.
        /// The three ContractEnded values share one message, and any unlisted code gets the generic
        /// unknown-error text.
        /// </summary>
        private void HandleAuthenticationError(UserAuthOnResponseErrorEnum responseError)
        {
            MonitoringHelper.QueueEventWithoutSending(EventType.AuthenticationUnsuccessfull);
            string msg = "";
            if (responseError == UserAuthOnResponseErrorEnum.AuthResponseIsNull)
            {
                Utils.Error(_log, "authResponse is null");
                msg = _station.CurrentLanguage.FullLcd_CantAuthenticate;
            }
            else
            {
                _log.Info("responseError = " + responseError.ToString());
                switch (responseError)
                {
                    case UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1:
                        msg = _station.CurrentLanguage.FullLcd_LoginFailedUnknownUser;
                        break;
                    case UserAuthOnResponseErrorEnum.LoginFailedDisabledUser_2:
                        msg = _station.CurrentLanguage.FullLcd_LoginFailedDisabledUser;
                        break;
                    case UserAuthOnResponseErrorEnum.LoginFailedContractEnded_3:
                    case UserAuthOnResponseErrorEnum.LoginFailedContractEnded_4:
                    case UserAuthOnResponseErrorEnum.LoginFailedContractEnded_7:
                        msg = _station.CurrentLanguage.FullLcd_LoginFailedContractEnded;
                        break;
                    case UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5:
                        msg = _station.CurrentLanguage.FullLcd_LoginFailedDisabledId;
                        break;
                    case UserAuthOnResponseErrorEnum.LoginFailedIdHasNoContract_6:
                        msg = _station.CurrentLanguage.FullLcd_LoginFailedIdHasNoContract;
                        break;
                    case UserAuthOnResponseErrorEnum.LoginFailedTryAgain_8:
                        msg = _station.CurrentLanguage.FullLcd_LoginFailedTryAgain;
                        break;
                    default:
                        msg = _station.CurrentLanguage.FullLcd_LoginFailedUnknownError;
                        break;

                }
            }
            LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, msg);
        }

        /// <summary>
        /// Decides whether an authenticated user may charge on the given socket and writes the
        /// matching LCD prompt. A reservation ties the user to its socket; otherwise the socket's
        /// availability decides, and a software install in progress refuses charging without a
        /// reservation. Returns false for a null socket, an out-of-order station or any exception.
        /// </summary>
        internal bool ShouldStartChargingAfterAuthentication(Socket pluggedInSocket, int userId)
        {
            try
            {
                if (_station.IsOutOfOrder)
                    return false;


                if (pluggedInSocket == null)
                {
                    _log.Debug("ShouldStartChargingAfterAuthentication (socket: NULL, userId: {0}) will return false", userId);
                    LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_PlugInCable);
                    return false;
                }
                _log.Debug("ShouldStartChargingAfterAuthentication (socket: {0}, userId: {1})", pluggedInSocket.SocketCode, userId);

                bool startCharging = false;
                lock (_lockPFC)
                {
                    // The reservation found is stored on the session, so the expiry tick can later
                    // release it.
                    Reservation reservation = _station.GetActiveReservationForUser(userId);
                    if (reservation != null)
                    {
                        OrphanUserSession.Reservation = reservation;
                        MonitoringHelper.QueueEventWithoutSending(EventType.ReservationUserAuthenticated);
                        ChargingSpot chargingSpotReserved = _station.GetChargingSpotBySocketCode(reservation.SocketCode);
                        if(pluggedInSocket == null)
                        {
                            //no real activity on charging spots - this is true if no cables were plugged in yet
                            //if a cable is plugged in chargingSpotReserved.Socket would be the plugged chargingSpotReserved (so the next if will never be true
                            //but there could be some activity on another charging spots
                            if (chargingSpotReserved.Socket.IsCablePluggedInCar)
                            {
                                List<ChargingSpot> chargingSpotsFree = _station.GetAvailableChargingSpots();
                                if (chargingSpotsFree.Count == 0)
                                {
                                    LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_ReservedSocketTaken);
                                    MonitoringHelper.QueueEventWithoutSending(EventType.AuthenticationWithoutFreeSocket);
                                }
                                else
                                {
                                    string socketNames = _station.GetSocketNames(chargingSpotsFree);
                                    string msg = string.Format(_station.CurrentLanguage.FullLcd_ReservedSocketTakenUseAnother, socketNames); 
                                    LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, msg);
                                }
                                chargingSpotReserved.RemoveReservation(reservation);
                                _station.SaveReservationList();
                            }
                            else
                            {
                                string msg = string.Format(_station.CurrentLanguage.FullLcd_PlugCableInSocketX, reservation.SocketCode);
                                LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, msg);
                            }
                        }
                        else
                        {
                            // Charging starts only in the reserved socket; any other socket gets a
                            // prompt pointing at the reserved one.
                            if (chargingSpotReserved.Socket != pluggedInSocket)
                                LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_PlugCableInReservedSocket, chargingSpotReserved.Socket.SocketCode);
                            else
                            {
                                startCharging = true;    
                            }
                        }
                    }
                    else
                    {
                        string pluggedInSocketCode = "";
                        if (pluggedInSocket != null)
                            pluggedInSocketCode = pluggedInSocket.SocketCode;
                        // Queued even when charging then goes ahead.
                        MonitoringHelper.QueueEventWithoutSending(EventType.AuthenticatedUserDoesntHaveReservation, pluggedInSocketCode);

                        // While new software is being installed, only users with a reservation may
                        // charge, and the install check is triggered here.
                        if (_station.IsNewSoftwareInstallUnderway())
                        {
                            LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_NoChargingWithoutReservation);
                            _station.NewSoftwareInstallationCheck();
                            return false;
                        }
                        else
                        {
                            if (pluggedInSocket == null)
                            {
                                List<ChargingSpot> freeChargingSpots = _station.GetAvailableChargingSpots();
                                if (freeChargingSpots.Count == 0)
                                {
                                    LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_AllSocketsTaken);
                                    Reset("no available charging spots", true);
                                    LcdHelper.TurnOnHalfScreenDisplay();
                                    MonitoringHelper.QueueEventWithoutSending(EventType.AuthenticationWithoutFreeSocket);
                                    return false;
                                }
                                else if (freeChargingSpots.Count == 1)
                                {
                                    if (freeChargingSpots[0].Socket.IsCablePluggedInCar)
                                    {
                                        pluggedInSocket = freeChargingSpots[0].Socket;
                                        OrphanUserSession.PluggedInSocket = pluggedInSocket;
                                    }
                                    else
                                    {
                                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_PlugInCableInFreeSocket, _station.GetSocketNames(freeChargingSpots));
                                    }
                                }
                                else
                                {
                                    LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_PlugInCableInFreeSocket, _station.GetSocketNames(freeChargingSpots));
                                }
                            }

                            // Available, ReservedAvailable and SelfTest allow charging; statuses
                            // not listed in this switch leave startCharging false.
                            if (pluggedInSocket != null)
                            {
                                ChSpotStatus status = pluggedInSocket.ChargingSpot.GetChSpotStatus();
                                string msg = "";
                                switch (status.Status)
                                {
                                    case ChSpotAvailabilityEnum.Available:
                                        startCharging = true;
                                        break;
                                    case ChSpotAvailabilityEnum.ReservedAvailable:
                                        startCharging = true;
                                        break;
                                    // The plugged socket is reserved for someone else, so the LCD
                                    // suggests free sockets or reports that none are left.
                                    case ChSpotAvailabilityEnum.ReservedBlocked:
                                        //This should never get called since reservations have already been checked above
                                        //Independently, this could happen anyway in these two cases: a) a reservation has occured during the siutation described bellow or b) ... ?
                                        List<ChargingSpot> freeChargingSpots = _station.GetAvailableChargingSpots();
                                        if (freeChargingSpots.Count > 0)
                                        {
                                            string socketNames = _station.GetSocketNames(freeChargingSpots);
                                            msg = string.Format(_station.CurrentLanguage.FullLcd_SocketReservedUseAnother, pluggedInSocket.SocketCode, socketNames); 
                                            LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, msg);
                                        }
                                        else
                                        {
                                            LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_AllSocketsTaken);
                                            MonitoringHelper.QueueEventWithoutSending(EventType.AuthenticationWithoutFreeSocket, pluggedInSocket.SocketCode);
                                        }
                                        break;
                                    case ChSpotAvailabilityEnum.WaitingForCarReady:
                                        //this may happen if [unnoticed by us] the person in the car manually disables the socket (this is test?)
                                        startCharging = false;
                                        break;
                                    // The spot is already charging or stopped, which clashes with
                                    // preparation; the error is reported and the PFC is reset.
                                    case ChSpotAvailabilityEnum.Charging:
                                    case ChSpotAvailabilityEnum.StoppedCharging:
                                        string m = "This state shouldn't be possible: calling ShouldStartChargingAfterAuthentication while GetChSpotStatus returned " + status.Status.ToString();
                                        Utils.Error(_log, m);
                                        MonitoringHelper.SendEvent(EventType.SocketErrorTryAgain, pluggedInSocket.SocketCode, m, null);
                                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_SocketErrorTryAgain);
                                        Reset(m, true);
                                        LcdHelper.TurnOnHalfScreenDisplay();
                                        startCharging = false;
                                        break;
                                    case ChSpotAvailabilityEnum.SelfTest:
                                        ///this isn't likely to happen at all
                                        startCharging = true;
                                        break;
                                    // A broken socket ends the preparation and resets the PFC.
                                    case ChSpotAvailabilityEnum.NotWorking:
                                        msg = string.Format(_station.CurrentLanguage.FullLcd_SocketNotWorking, pluggedInSocket.SocketCode);
                                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, msg);
                                        Reset("GetChSpotStatus returned ChSpotAvailabilityEnum.NotWorking", true);
                                        LcdHelper.TurnOnHalfScreenDisplay();
                                        startCharging = false;
                                        break;

                                }
                            }
                        }
                    }
                }
                _log.Debug("ShouldStartChargingAfterAuthentication (socket: {0}, userId: {1}) will return {2}", pluggedInSocket.SocketCode, userId, startCharging);
                return startCharging;
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
                return false;
            }
        }

        /// <summary>
        /// Accepts a new 15118 session only while the PFC waits for a first request. A session from
        /// the recorded socket stops the HLC timer, becomes the current session with the PFC
        /// callbacks attached, and moves the PFC to StartedHLC. A session from another socket is
        /// logged, and the wait continues.
        /// </summary>
        private void HlcManager_NewSession(object sender, HighLevelCommSessionManager.NewSessionEventArgs e)
        {
            try
            {
                CommunicationSession oldSession;
                lock (_lockPFC)
                {
                    _log.Debug("HlcManager_NewSession socket " + e.Session.SocketCode);
                    if (_hlcCommState != HlcStateEnum.WaitingForFirstRequest)
                    {
                        Utils.Error(_log, "HlcManager_NewSession on socket {0} was called, but _hlcCommState={1}", e.Session.SocketCode, _hlcCommState);
                        return;
                    }

                    // A session can arrive before the cable event; leaving NoPfc here creates the
                    // user session that the next lines use.
                    if (State == PfcStateEnum.NoPfc)
                        State = PfcStateEnum.CableFirst;
                    

                    // With no socket recorded, the socket of the session's charging spot is
                    // adopted before the comparison below.
                    if (OrphanUserSession.PluggedInSocket == null)
                    {
                        _log.Warn("OrphanUserSession.PluggedInSocket == null, but HlcManager_NewSession got called. Assigned socket " + e.Session.SocketCode);
                        OrphanUserSession.PluggedInSocket = _station.GetChargingSpotBySocketCode(e.Session.SocketCode).Socket;
                    }
                    if (e.Session.SocketCode == OrphanUserSession.PluggedInSocket.SocketCode)
                    {
                        HlcCommState = HlcStateEnum.Processing;
                        // Stops the fallback timer, so HlcTimeout does not switch to LLC on its
                        // own during communication.
                        _hlcTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        State = PfcStateEnum.StartedHLC;

                        oldSession = _currentHlcSession;
                        _currentHlcSession = e.Session;
                        _currentHlcSession.SetIsAuthenticatedMethod(IsAuthenticated);
                        _currentHlcSession.SetWaitingForChargingStatusReqMethod(WaitingForChargingStatusReq);
                        _currentHlcSession.SetStartChargingProcessMethod(Start15118ChargingProcess);
                        // Event handlers move from the old session to the new one. Removal with a
                        // fresh delegate works because delegates compare equal by target and
                        // method. Offering the same session again changes nothing, which avoids a
                        // double subscription.
                        if (_currentHlcSession == oldSession)
                        { }
                        else if (oldSession == null)
                        {
                            _currentHlcSession.CommunicationTimeout += new EventHandler<EventArgs>(CurrentHlcSession_CommunicationTimeout);
                            _currentHlcSession.GotCarId += new EventHandler<CommunicationSession.GotCarIdEventArgs>(CurrentHlcSession_GotCarId);
                        }
                        else
                        {
                            _currentHlcSession.CommunicationTimeout += new EventHandler<EventArgs>(CurrentHlcSession_CommunicationTimeout);
                            _currentHlcSession.GotCarId += new EventHandler<CommunicationSession.GotCarIdEventArgs>(CurrentHlcSession_GotCarId);

                            oldSession.CommunicationTimeout -= new EventHandler<EventArgs>(CurrentHlcSession_CommunicationTimeout);
                            oldSession.GotCarId -= new EventHandler<CommunicationSession.GotCarIdEventArgs>(CurrentHlcSession_GotCarId);
                        }
                    }
                    else
                    {
                        Utils.Error(_log, "We were waiting for HLC session from socket {0}, but got a session from socket {1}. Will continue to wait for socket {0}...", OrphanUserSession.PluggedInSocket.SocketCode, e.Session.SocketCode);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Uses the car id from the 15118 session as a credential when nobody has authenticated
        /// yet. On success it checks whether charging may start, which starts IEC 61851 charging
        /// only if LLC is already active.
        /// </summary>
        private void CurrentHlcSession_GotCarId(object sender, CommunicationSession.GotCarIdEventArgs e)
        {
            try
            {
                if (IsAuthenticated())
                    _log.Info("Got CarId, but the user has already authenticated themselves, so we're skipping authentication");
                else
                {
                    _log.Info("*********************************************");
                    _log.Info("*** Authenticating EVCCID... {0} ***", e.CarId);
                    AuthenticateUserResult result = AuthenticateUser(AuthenticationTypeEnum.CarId, e.CarId);
                    if (!IsAuthenticated())
                    {
                        // After a failed car-id login, the user is asked to log in for the
                        // recorded socket.
                        LcdHelper.WriteFullScreen(_station.CurrentLanguage.CultureName, _station.CurrentLanguage.FullLcd_LoginToEnableSocketX, OrphanUserSession.PluggedInSocket.SocketCode);
                        _log.Info("*** EVCCID Authentication Failed          ***");
                    }
                    else
                    {
                        _log.Info("*** EVCCID Authentication Successful      ***");
                        StartChargingIfAppropriate(result);
                    }
                    _log.Info("*********************************************");
                }
            }
            catch(Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }
        /// <summary>
        /// A communication timeout inside the 15118 session is handled like the HLC wait timer
        /// expiring.
        /// </summary>
        private void CurrentHlcSession_CommunicationTimeout(object sender, EventArgs e)
        {
            HlcTimeout(null);
        }

        /// <summary>
        /// Runs from the HLC timer on a thread-pool thread, or from a session timeout. It records
        /// whether the timeout came before or during communication. For states with a cable present
        /// it switches to LLC; other states are only logged.
        /// </summary>
        private void HlcTimeout(object stateInfo)
        {
            try
            {
                lock (_lockPFC)
                {
                    _log.Debug("HlcTimeout was called. PFC State: {0}", _state.ToString());

                    if (_hlcCommState == HlcStateEnum.WaitingForFirstRequest)
                    {
                        HlcCommState = HlcStateEnum.TimeoutBeforeStart;
                    }
                    else if (_hlcCommState == HlcStateEnum.Processing)
                        HlcCommState = HlcStateEnum.TimeoutDuringCommunication;
                    else
                    {
                        Utils.Error(_log, "_hlcCommState was {0} and we got HlcTimeout. How is this possible?", _hlcCommState.ToString());
                    }

                    switch (_state)
                    {
                        case PfcStateEnum.NoPfc:
                        case PfcStateEnum.AuthFirst:
                        case PfcStateEnum.AuthComplete_CableRequested:
                        case PfcStateEnum.LLCAuthenticationRequested:
                        case PfcStateEnum.CableRequested:
                            Utils.Error(_log, "This state shouldn't be possible: PFC was {0}, but we got HlcTimeout", _state.ToString());
                            break;
                        case PfcStateEnum.AuthComplete_CableIn:
                        case PfcStateEnum.CableFirst:
                        case PfcStateEnum.StartedHLC:
                            SwitchToLLC("HLC Timeout");
                            break;
                        default:
                            _log.Error("Unknown _state: " + _state.ToString());
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Falls back to basic signalling: it resets and forgets the 15118 session and marks LLC.
        /// If a successful authentication is already recorded, its identity is copied to the
        /// session and charging starts when allowed. Otherwise the PFC waits in
        /// LLCAuthenticationRequested and the LCD asks for a login.
        /// </summary>
        private void SwitchToLLC(string reason)
        {
            lock (_lockPFC)
            {
                _log.Debug("SwitchToLLC; _hlcCommState=" + _hlcCommState.ToString() + " and _state = " + _state);
                ResetHlcSession(reason, true);
                HlcCommState = HlcStateEnum.SwitchedToLlc;

                Authentication successfulAuth = _authenticationList.GetFirstSuccessful();
                if (successfulAuth != null)
                {
                    // The successful entry's identity overrides what the session held; for
                    // example, a car id accepted during HLC now reaches the LLC start path.
                    OrphanUserSession.UserId = successfulAuth.UserId;
                    OrphanUserSession.IsTemporaryUserId = successfulAuth.IsTemporaryUserId;
                    OrphanUserSession.UserIdentificationId = successfulAuth.UserIdentificationId;

                    // Passes the recorded socket; a null socket makes the check prompt for a cable
                    // and return false.
                    bool startCharging = ShouldStartChargingAfterAuthentication(OrphanUserSession.PluggedInSocket, OrphanUserSession.UserId.Value);
                    if(startCharging)
                        Start61851ChargingProcess();
                    else
                        _log.Warn("SwitchToLLC was called, but ShouldStartChargingAfterAuthentication returned false");
                    return;
                }
                

                State = PfcStateEnum.LLCAuthenticationRequested;

                ChSpotStatus status = OrphanUserSession.PluggedInSocket.ChargingSpot.GetChSpotStatus();
                HandleCableInNoAuth(OrphanUserSession.PluggedInSocket, status);
            }
        }

        /// <summary>
        /// Detaches the PFC handlers from the current 15118 session and forgets it;
        /// resetActualSession also resets the session itself. When a user session exists, its link
        /// to the 15118 session is cleared.
        /// </summary>
        private void ResetHlcSession(string reason, bool resetActualSession)
        {
            if (_currentHlcSession != null)
            {
                _currentHlcSession.CommunicationTimeout -= new EventHandler<EventArgs>(CurrentHlcSession_CommunicationTimeout);
                _currentHlcSession.GotCarId -= new EventHandler<CommunicationSession.GotCarIdEventArgs>(CurrentHlcSession_GotCarId);
                if (resetActualSession)
                    _currentHlcSession.Reset(reason);
                _currentHlcSession = null;
            }
            
            if(OrphanUserSession != null)
                OrphanUserSession.CommSession15118 = null;
        }

        /// <summary>
        /// The new value applies to the next expiry check and the next preparation start. A timer
        /// that is already armed keeps its due time; a check before the new limit arms it again.
        /// </summary>
        public void UpdatePrepForChargingExpiredTime(int newValue)
        {
            // Guarded by the same lock as PfcTimer_Tick, so an expiry check sees either the old or
            // the new limit, never a half-made change.
            lock (_lockPFC)
            {
                PrepForChargingExpiredTime = new TimeSpan(0, 0, newValue);
            }
        }

        /* PfcTimer_Tick
         * This methods implements Logiс.PfcTimerExpired section
         */
        private void PfcTimer_Tick(object stateInfo)
        {
            // Runs on a thread-pool thread when the expiry timer fires. If the limit has passed
            // (with a 10 s margin), it releases a reservation whose start time is over, queues an
            // event describing how the attempt ended, resets the PFC and flushes the queued
            // events. Otherwise it re-arms for the remaining time.
            _log.Debug("PfcTimerTick at " + DateTime.Now.ToLongTimeString());
            try
            {
                lock (_lockPFC)
                {
                    // Reset does not disarm the timer, so a tick armed for an earlier PFC can
                    // still arrive; with no PFC active it is ignored.
                    if (State == PfcStateEnum.NoPfc)
                    {
                        _log.Debug("PfcTimer_Tick: State == PfcStateEnum.NoPfc");
                        return;
                    }

                    // Example: with a 120 s limit, a tick at 105 s is not expired (105 + 10 < 120)
                    // and re-arms for 15 s; a tick at 112 s counts as expired.
                    if (HasTimeExpired())
                    {
                        LcdHelper.TurnOnHalfScreenDisplay();

                        if(OrphanUserSession == null)
                        {
                            Utils.Error(_log, "Missing OrphanUserSession");
                        }
                        else
                        {
                            if (IsAuthenticated())
                            {
                                Reservation reservation = _station.GetActiveReservationForUser(OrphanUserSession.UserId.Value);
                                if (reservation != null)
                                {
                                    // Only a reservation whose start time has passed is released;
                                    // a future one stays.
                                    if(DateTime.Now > reservation.From.Value)
                                    {
                                        ChargingSpot chargingSpotReserved = _station.GetChargingSpotBySocketCode(reservation.SocketCode);
                                        chargingSpotReserved.RemoveReservation(reservation);
                                        _station.SaveReservationList();
                                    }
                                }
                            }
                            // Authenticated without a cable and cable without authentication each
                            // queue their own event. Authenticated with a cable is logged as an
                            // error, and unauthenticated without a cable queues nothing.
                            if (IsAuthenticated() && OrphanUserSession.PluggedInSocket == null)
                                MonitoringHelper.QueueEventWithoutSending(EventType.AuthenticationPeriodElapsed);
                            else if (!IsAuthenticated())
                            {
                                if (OrphanUserSession.PluggedInSocket == null)
                                {
                                }
                                else
                                    MonitoringHelper.QueueEventWithoutSending(EventType.PlugInsertedButNoAuthentication, OrphanUserSession.PluggedInSocket.SocketCode);
                            }
                            else
                            {
                                string s = "PrepareForCharging.IsAuthenticated: " + IsAuthenticated();
                                if (OrphanUserSession.PluggedInSocket == null)
                                    s += ". OrphanUserSession.PluggedInSocket is null";
                                else
                                    s += ". OrphanUserSession.PluggedInSocket = " + OrphanUserSession.PluggedInSocket.SocketCode;
                                Utils.Error(_log, s);
                            }
                        }
                        
                        Reset("PFC expired", true);

                        // Sends the events queued during this preparation, including those from
                        // earlier steps.
                        MonitoringHelper.FlushEvents();
                    }
                    else
                        _pfcTimer.Change((int)(PrepForChargingExpiredTime - _startOfPFC.Elapsed).TotalMilliseconds, Timeout.Infinite);
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }
        /// <summary>
        /// The user session being prepared. It is held here until a charging spot takes it; after
        /// that, Reset drops this reference.
        /// </summary>
        private UserSession _orphanUserSession = null;
        internal UserSession OrphanUserSession { get { return _orphanUserSession; } }
        /// <summary>
        /// Called from the State setter when leaving NoPfc; the new session takes the
        /// authentication flag in force at that moment.
        /// </summary>
        private UserSession CreateNewUserSession()
        {
            _log.Debug("CreateNewUserSession");
            _orphanUserSession = new UserSession(_requiresAuthentication);
            return _orphanUserSession;
        }
        /// <summary>
        /// Every discard of the user session also locks the lids; in this class they are unlocked
        /// again only by AuthenticationSuccess.
        /// </summary>
        private void SetUserSessionToNull()
        {
            _log.Debug("SetUserSessionToNull");
            _orphanUserSession = null;
            if (_methodToLockTheLids != null)
                _methodToLockTheLids();
        }
        /// <summary>
        /// Setting NoPfc clears the stopwatch, the authentications, the cable status and the user
        /// session. Moving from NoPfc to any other state starts the stopwatch, creates a fresh user
        /// session and arms the expiry timer. Moves between two non-NoPfc states change only
        /// _state, so the expiry clock keeps running.
        /// </summary>
        public PfcStateEnum State
        {
            get { return _state; }
            set
            {   try
                {
                    lock (_lockPFC)
                    {
                        if (value == PfcStateEnum.NoPfc)
                        {
                            _startOfPFC.Reset();
                            _authenticationList.Clear();
                            CableStatus = CableStatus.NoActivity;
                            SetUserSessionToNull();
                        }
                        else if (_state == PfcStateEnum.NoPfc)
                        {
                            _startOfPFC.Reset();
                            _startOfPFC.Start();

                            CreateNewUserSession();

                            _log.Debug("Start of PFC: {0} Will expire after {1}s", value.ToString(), (int)PrepForChargingExpiredTime.TotalSeconds);
                            _pfcTimer.Change((int)PrepForChargingExpiredTime.TotalMilliseconds, Timeout.Infinite);
                        }

                        _state = value;
                        _log.Debug("New PFC state: {0}  Cable: {1}  Auth: {2}", _state.ToString(), _cableStatus, _authenticationList);
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorException("", e);
                }

            }
        }

        private CableStatus _cableStatus = CableStatus.NoActivity;
        /// <summary>
        /// Whether a cable is registered for the PFC; only CablePluggedInCar sets CableIn, and
        /// every other writer sets NoActivity.
        /// </summary>
        CableStatus CableStatus
        {
            get{ return _cableStatus; }
            set 
            {
                _log.Debug("New CableStatus: {0}", value);
                _cableStatus = value;
            }
        }
        /// <summary>
        /// Logs each change of _hlcCommState; checks read the field directly.
        /// </summary>
        HlcStateEnum HlcCommState
        {
            get { return _hlcCommState; }
            set
            {
                _log.Debug("New HLC comm state: {0}", value);
                _hlcCommState = value;
            }
        }

        /// <summary>
        /// Finds or creates the entry for a type, stores the card serial only while the entry has
        /// none, and starts the PFC in AuthFirst when nothing was in progress. Returns null only
        /// when an exception was logged.
        /// </summary>
        internal Authentication AddAuthenticationAndStartPfc(AuthenticationTypeEnum authType, string cardSerial)
        {
            Authentication a = null;
            try
            {
                lock (_lockPFC)
                {
                    a = _authenticationList.Authentications.Where(aut => aut.AuthenticationType == authType)
                        .FirstOrDefault();
                    if (a == null)
                    {
                        a = new Authentication(authType);
                        _authenticationList.Authentications.Add(a);
                    }
                    if (string.IsNullOrEmpty(a.CardSerial))
                        a.CardSerial = cardSerial;
                    if (_state == PfcStateEnum.NoPfc)
                        State = PfcStateEnum.AuthFirst;
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            return a;
        }
        /// <summary>
        /// Records a successful authentication of the given type. It creates the entry with an
        /// error log if none was registered, unlocks the lids, and starts the PFC in AuthFirst from
        /// NoPfc. AuthenticationSuccessful is raised after the lock is released, so handlers do not
        /// run under it.
        /// </summary>
        public void AuthenticationSuccess(AuthenticationTypeEnum authType, int userId, int? identificationId, bool isTemporaryUserId)
        {
            try
            {
                lock (_lockPFC)
                {
                    _log.Debug("AuthenticationSuccess {0}, userId: {1}", authType.ToString(), userId);
                    if (_methodToUnlockTheLids != null)
                        _methodToUnlockTheLids();
                    Authentication a = _authenticationList.Authentications
                        .Where(aut => aut.AuthenticationType == authType)
                        .FirstOrDefault();
                    if (a == null)
                    {
                        Utils.Error(_log, "AuthenticationSuccess({0}, {1}, {2}) was called, but no authentication of this type was added beforehand", authType.ToString(), userId, identificationId);
                        a = new Authentication(authType);
                        _authenticationList.Authentications.Add(a);
                    }
                    a.UserId = userId;
                    a.UserIdentificationId = identificationId;
                    a.Status = AuthenticationStatusEnum.Success;
                    a.IsTemporaryUserId = isTemporaryUserId;
                    if (_state == PfcStateEnum.NoPfc)
                        State = PfcStateEnum.AuthFirst;

                }
                OnAuthenticationSuccessful(authType, userId, identificationId);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }
        public void AuthenticationFailed(AuthenticationTypeEnum authType)
        {
            ChangeAuthenticationStatus(authType, AuthenticationStatusEnum.Fail);
        }
        public void AuthenticationVerifying(AuthenticationTypeEnum authType)
        {
            ChangeAuthenticationStatus(authType, AuthenticationStatusEnum.Verifying);
        }
        public void AuthenticationWsCommError(AuthenticationTypeEnum authType)
        {
            ChangeAuthenticationStatus(authType, AuthenticationStatusEnum.WsCommunicationError);
        }
        /// <summary>
        /// Shared by the Fail, Verifying and WsCommError helpers. It sets the status of the entry
        /// for the type, creating it if missing, and, like a new attempt, moves NoPfc to AuthFirst.
        /// </summary>
        public void ChangeAuthenticationStatus(AuthenticationTypeEnum authType, AuthenticationStatusEnum newStatus)
        {
            try
            {
                lock (_lockPFC)
                {
                    _log.Debug("ChangeAuthenticationStatus({0}, {1})", authType.ToString(), newStatus.ToString());
                    Authentication a = _authenticationList.Authentications
                        .Where(aut => aut.AuthenticationType == authType)
                        .FirstOrDefault();
                    if (a == null)
                    {
                        Utils.Error(_log, "ChangeAuthenticationStatus({0}, {1}) was called, but no authentication of this type was added beforehand", authType.ToString(), newStatus.ToString());
                        a = new Authentication(authType);
                        _authenticationList.Authentications.Add(a);
                    }
                    a.Status = newStatus;
                    if (_state == PfcStateEnum.NoPfc)
                        State = PfcStateEnum.AuthFirst;
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// True only while the RFID entry is Verifying, between the start of AuthenticateUser's
        /// remote check and its result; the status is read after the lock is released.
        /// </summary>
        public bool IsRfidAuthenticationInProgress
        {
            get
            {
                try
                {
                    Authentication a = null;
                    lock (_lockPFC)
                    {
                        a = _authenticationList.Authentications
                            .Where(aut => aut.AuthenticationType == AuthenticationTypeEnum.RfidCard)
                            .FirstOrDefault();
                    }
                    if (a == null)
                        return false;
                    if (a.Status == AuthenticationStatusEnum.Verifying)
                        return true;
                    return false;

                }
                catch (Exception e)
                {
                    _log.ErrorException("", e);
                    return false;
                }
            }
        }


        /// <summary>
        /// Adds a 10 s margin: the PFC counts as expired once the elapsed time is within 10 s of
        /// the limit, for example at 112 s of a 120 s limit.
        /// </summary>
        private bool HasTimeExpired()
        {
            TimeSpan s = _startOfPFC.Elapsed;
            s = s.Add(new TimeSpan(0, 0, 10));

            if (s < PrepForChargingExpiredTime)
            {
                return false;
            }
            return true;
        }

        private bool _disposed = false;
        /// <summary>
        /// Stops both timers and unsubscribes from the session manager; the finalizer runs the same
        /// cleanup without suppressing finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        ~PrepareForCharging()//Destructor
        {
            Dispose(false);
        }
        private void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated calls skip the cleanup, so the timers are disposed
            // and the handler removed only once.
            if (!_disposed)
            {
                _pfcTimer.Dispose();
                _hlcTimer.Dispose();
                _hlcManager.NewSession -= new EventHandler<HighLevelCommSessionManager.NewSessionEventArgs>(HlcManager_NewSession);
                _disposed = true;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
