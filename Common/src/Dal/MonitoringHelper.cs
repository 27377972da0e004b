/*
 * Records charging-station events and makes the station's calls to the central system, either over
 * the MonitoringWS SOAP service or over OCPP 1.6, depending on the protocol read from settings
 * when the class is first used. Events go into EventQueue and are sent right away (urgent types),
 * after a bundling timer delay, or on a flush. Most calls that fail to connect are stored in
 * UnsentWebServiceParameters and replayed in order by a five-minute resend timer. While offline,
 * authentication and charging start hand out random negative temporary ids, and a later successful
 * resend swaps them for real ids in queued calls and, through delegates registered with
 * SetMethodsToUpdateTemporaryIds, outside this class. ConnectionSuccessful and ConnectionFailed
 * keep shared static connection state and raise the connection lost and restored events.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Services.Protocols;
using System.Diagnostics;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using System.Threading;
using System.Net.NetworkInformation;
using System.Reflection;
using Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client;
using Microsoft.Tools.ServiceModel;


namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// Record, send and handle events
    /// </summary>
    public static class MonitoringHelper
    {
        /// <summary>
        /// API for passing access to UsershipHelper.UpdateTemporaryUserId to MonitoringHelper.UpdateTemporaryUserId
        /// </summary>
        /// <param name="methodToUpdateTemporaryUserId">what to set</param>
        /// <param name="methodToUpdateTemporaryChargingId">what to set</param>
        public static void SetMethodsToUpdateTemporaryIds(MethodToUpdateTemporaryUserId methodToUpdateTemporaryUserId,
            MethodToUpdateTemporaryChargingId methodToUpdateTemporaryChargingId)
        {
            // Both delegates are only invoked at the end of UpdateTemporaryUserId and
            // UpdateTemporaryChargingId; until this method has run they are null, and those
            // methods log an error instead of passing the real ids on.
            _methodToUpdateTemporaryUserId = methodToUpdateTemporaryUserId;
            _methodToUpdateTemporaryChargingId = methodToUpdateTemporaryChargingId;
        }

        /// <summary>
        /// Guards UnsentWebServiceParameters.Current.List, the connection stopwatches,
        /// _wasLastConnectionSuccessful and _lastCallStartedWatch; OCPP1_6_SendEvents also takes it
        /// around _isSendingEvents.
        /// </summary>
        private static object _lockMonitoringHelper = new object();
        /// <summary>
        /// Guards the bundling timer flags and, in SendEvents_Zenvibex1_0, the _isSendingEvents
        /// flag.
        /// </summary>
        private static object _lockEventBundling = new object();
        /// <summary>
        /// Set while a sending pass runs, so a second caller returns at once instead of reading and
        /// sending the same queued events a second time.
        /// </summary>
        private static bool _isSendingEvents = false;
        /// <summary>
        /// True from the moment SendEvent arms the bundling timer until the tick fires; while set,
        /// further non-urgent events do not push the due time back.
        /// </summary>
        private static bool _isBundlingTimerSet = false;
        /// <summary>
        /// Re-entrancy guard for EventBundlingTimer_Tick, because System.Threading.Timer callbacks
        /// run on pool threads and can overlap.
        /// </summary>
        private static bool _isEventBundlingTimerTickExecuting = false;
        /// <summary>
        /// Created disarmed, with Timeout.Infinite for both due time and period; only SendEvent
        /// arms it, and only for non-urgent events.
        /// </summary>
        private static Timer _eventBundlingTimer = new Timer(EventBundlingTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
        private static EventQueue _eventQueue = EventQueue.Instance;
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Window used by IsConnected; thirty minutes until SetHeartBeatInterval replaces it with
        /// the OCPP heartbeat interval.
        /// </summary>
        private static TimeSpan _maximumTimeBetweenConnections = new TimeSpan(0, 30, 0);
        /// <summary>
        /// Read once at class initialization and not reassigned in this class; the resend timer
        /// drops stored calls whose protocol differs from it.
        /// </summary>
        private static CentralSystemCommProtocolEnum _commProtocol = ChStatSettings.Current.MonitoringCommunicationProtocol;
        /// <summary>
        /// Receives the temporary user id together with the real user id and identification id once
        /// a resent authentication has produced them.
        /// </summary>
        public delegate void MethodToUpdateTemporaryUserId(int temporaryUserId, int realUserId, int realIdentificationId);
        /// <summary>
        /// Receives the temporary charging id together with the real id returned by a resent
        /// charging start.
        /// </summary>
        public delegate void MethodToUpdateTemporaryChargingId(int temporaryChargingId, int realChargingId);
        private static MethodToUpdateTemporaryUserId _methodToUpdateTemporaryUserId = null;
        private static MethodToUpdateTemporaryChargingId _methodToUpdateTemporaryChargingId = null;
        /// <summary>
        /// Restarted on every successful call and not running before the first one, which makes
        /// IsConnected false and GetLastSucessfulConnection null until then.
        /// </summary>
        private static Stopwatch _lastSuccessfulConnection = new Stopwatch();
        /// <summary>
        /// Restarted on every failed call; not running until the first failure, so
        /// GetLastFailedConnection returns null before that.
        /// </summary>
        private static Stopwatch _lastFailedConnection = new Stopwatch();
        /// <summary>
        /// Starts true so the first failure counts as a transition and raises
        /// ErrorInCommunicationWithControlCenter; the restored event is raised only on the opposite
        /// transition.
        /// </summary>
        private static bool _wasLastConnectionSuccessful = true;
        /// <summary>
        /// Created disarmed; SetHeartBeatInterval starts it with a one-second due time and the
        /// negotiated period.
        /// </summary>
        private static Timer _ocppHeartbeatTimer = new Timer(OcppHearbeatTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
        /// <summary>
        /// Default of 60 000 ms, replaced by SetHeartBeatInterval; the tick only logs it, the timer
        /// period itself carries the interval.
        /// </summary>
        private static int _heartbeatIntervalMs = 60000;
        /// <summary>
        /// UpdateIfNeeded is called with the socket code and status for every event, and its return
        /// value replaces the status that gets recorded.
        /// </summary>
        private static ChargingStatusCache _chargingStatusCache = new ChargingStatusCache();//to avoid sending two identical status notifications in a row
        private static Stopwatch _lastCallStartedWatch = null; // if a new call is faster than last executed call we'll ignore its connection state
        /// <summary>
        /// Current batch size for Zenvibex 1.0 events. It adapts between 1 and 10 depending on
        /// success.
        /// </summary>
        private static int _eventBatchSize = 10;
        /// <summary>
        /// Set once by DisposeResources; most entry points check it first and return null, false or
        /// nothing afterwards.
        /// </summary>
        private static bool _isDisposed = false;

        #region timer for resend of unsent messages
        /// <summary>
        /// 5 × 60 × 1000 = 300 000 ms, so unsent calls are replayed every five minutes.
        /// </summary>
        private const int _resendTimerInterval = 5 * 60 * 1000;
        /// <summary>
        /// Runs from class initialization on, with the first tick five minutes in; unlike the other
        /// timers it needs no arming.
        /// </summary>
        private static Timer _resendTimer = new Timer(ResendTimer_Tick, null, _resendTimerInterval, _resendTimerInterval);
        /// <summary>
        /// Plain flag without a lock; it stops a later tick from starting while a long pass is
        /// still running.
        /// </summary>
        private static bool _isResending = false;
        /// <summary>
        /// Replays stored calls oldest first, taking the head of the list each time and stopping at
        /// the first one that still cannot connect, so later calls that depend on it are not sent
        /// ahead of it in this pass. After each resend it propagates real ids or blacklist
        /// decisions, then persists the list and flushes events if the link is up.
        /// </summary>
        private static void ResendTimer_Tick(object stateInfo)
        {            
            // A failing resend can take two call timeouts plus a 10 s sleep, so a pass may still
            // run when the next tick fires; that tick returns here.
            if (_isResending)
                return;
            _isResending = true;

            // Counts calls that were actually resent; the finally block persists the list only
            // when this is above zero.
            int removedItems = 0;
            // Breadcrumb updated as the loop progresses and written to the log if an exception
            // ends the pass.
            string debugPath = "before for loop";
            try
            {
                // if there are no unsent parameters then exit method
                if (UnsentWebServiceParameters.Current.List == null)
                {
                    _log.Debug("Exiting ResendTimer_Tick due to UnsentWebServiceParameters == null");
                    return;
                }

                // if there are unsent parameters, we need to call a web service to send them
                int unsentParametersCount = UnsentWebServiceParameters.Current.List.Count;

                // The count is taken once before the loop, and each iteration either removes the
                // head item or returns, so every item present at the start is visited at most once
                // per pass.
                for (int i = 0; i < unsentParametersCount; i++)
                {
                    debugPath = i.ToString();
                    // we always take first element because sent or skipped elements are removed from the list
                    WebServiceParameters parameters;
                    lock (_lockMonitoringHelper)
                    {
                        // Always index 0: every processed item is removed before the next
                        // iteration, so the head is always the oldest unprocessed call.
                        parameters = UnsentWebServiceParameters.Current.List[0];
                    }

                    // Type and parameter text of the current item, so a logged exception shows
                    // which stored call caused it.
                    debugPath = parameters.GetType().ToString() + " ";
                    debugPath += parameters.ToString();

                    // remove incompatible elements in queue
                    if (parameters.CommunicationProtocol != _commProtocol)
                    {
                        // A call stored under a different protocol cannot be sent with the current
                        // one, so it is dropped permanently rather than retried.
                        _log.Warn("Found an incompatible message in unsent queue. Current protocol: {0} Removing message from queue: {1}",
                            _commProtocol, parameters.ActionDetailsForDebug);
                        lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.List.Remove(parameters); }
                        continue;
                    }

                    //Actions for handling special cases in specific WS calls
                    AuthenticateUserParameters authenticateUserParameters = null;
                    OCPP1_6_AuthorizeParameters ocpp1_6_authorizeParameters = null;
                    GetStartChargingDataParameters getStartChargingDataParameters = null;
                    OCPP1_6_StartTransactionParameters ocpp1_6_startTransactionParameters = null;
                    int tempUserId = 0;        //used for updating some things for temporary userId in authentication / startedCharging
                    int tempIdBeforeResend = 0;//used for updating some things for temporary chargingId in after finished charging
                    // A BeforeStartedCharging call is sendable only once UpdateTemporaryUserId has
                    // cleared IsTemporaryUserId; one reaching the head with the flag still set is
                    // dropped. Otherwise the temporary charging id it handed out is captured now,
                    // because the call below overwrites Result with the server's response.
                    if (parameters is GetStartChargingDataParameters)
                    {
                        getStartChargingDataParameters = parameters as GetStartChargingDataParameters;
                        if (getStartChargingDataParameters.IsTemporaryUserId)
                        {
                            _log.Warn("Removing {0} from UnsentWebServiceParameters because IsTemporaryUserId = true. " +
                                "UserId = {1}. Cannot send GetStartChargingDataParameters with a temporary User ID.", getStartChargingDataParameters.ActionDetailsForDebug, getStartChargingDataParameters.UserId);
                            lock (_lockMonitoringHelper){UnsentWebServiceParameters.Current.List.Remove(parameters);}
                            continue;
                        }
                        else if (getStartChargingDataParameters.Result == null)
                        {
                            _log.Warn("ResendTimer_Tick found {0}, but Result is null", getStartChargingDataParameters.ActionDetailsForDebug);
                        }
                        else
                            tempIdBeforeResend = getStartChargingDataParameters.Result.ChargId;
                    }
                    else if (parameters is OCPP1_6_StartTransactionParameters)
                    {
                        // Result_TransactionId holds the temporary id assigned when the call was
                        // queued; WebServiceCall_OCPP1_6 overwrites it with the server's
                        // transaction id, so it is captured before the call.
                        ocpp1_6_startTransactionParameters = parameters as OCPP1_6_StartTransactionParameters;
                        tempIdBeforeResend = ocpp1_6_startTransactionParameters.Result_TransactionId;
                    }
                    else if (parameters is AfterFinishedChargingParameters)
                    {
                        var afterFinishedChargingParameters = parameters as AfterFinishedChargingParameters;
                        // An AfterFinishedCharging whose charging id was never replaced by
                        // UpdateTemporaryChargingId cannot be matched by the server, so it is
                        // dropped when it reaches the head.
                        if (afterFinishedChargingParameters.IsTemporaryChargingId)
                        {
                            _log.Warn("Removing {0} from UnsentWebServiceParameters because IsTemporaryChargingId = true. " +
                                "ChargingId = {1}. Cannot send AfterFinishedChargingParameters with a temporary Charging ID.", 
                                afterFinishedChargingParameters.ActionDetailsForDebug, afterFinishedChargingParameters.ChargingId);
                            lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.List.Remove(parameters); }
                            continue;
                        }
                    }
                    else if (parameters is OCPP1_6_StopTransactionParameters)
                    {
                        var ocpp1_6_StopTransactionParameters = parameters as OCPP1_6_StopTransactionParameters;
                        // Same rule for OCPP StopTransaction: it is dropped while its transaction
                        // id is still the temporary one.
                        if (ocpp1_6_StopTransactionParameters.IsTemporaryTransactionId)
                        {
                            _log.Warn("Removing {0} from UnsentWebServiceParameters because IsTemporaryTransactionId = true. " +
                                "TransactionId = {1}. Cannot send OCPP1_5_StopTransactionParameters with a temporary transactionId (Charging ID).", ocpp1_6_StopTransactionParameters.ActionDetailsForDebug, ocpp1_6_StopTransactionParameters.TransactionId);
                            lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.List.Remove(parameters); }
                            continue;
                        }
                    }
                    else if (parameters is AuthenticateUserParameters)
                    {
                        // Result here is the offline response built by AuthenticateUser, whose
                        // UserId is the temporary id; it is captured before the resend replaces
                        // Result with the server's answer.
                        authenticateUserParameters = parameters as AuthenticateUserParameters;
                        if (authenticateUserParameters.Result == null)
                        {
                            _log.Warn("ResendTimer_Tick found {0}, but Result is null", parameters.ActionDetailsForDebug);
                        }
                        else if (!authenticateUserParameters.Result.UserId.HasValue)
                        {
                            _log.Warn("ResendTimer_Tick found {0}, but Result.UserId is null", parameters.ActionDetailsForDebug);
                        }
                        else
                            tempUserId = authenticateUserParameters.Result.UserId.Value;
                        
                    }
                    else if (parameters is OCPP1_6_AuthorizeParameters)
                    {
                        // Kept only so the blacklist can be updated from the server's answer after
                        // the resend.
                        ocpp1_6_authorizeParameters = parameters as OCPP1_6_AuthorizeParameters;
                    }

                    // Call web service method and set the result into parameters.Result
                    for (int tryNumber = 0; tryNumber < 2; tryNumber++)
                    {//we'll call it two times to possibly resolve WS session expiry
                        // At most two attempts, the second after a 10 s sleep and only when the
                        // first could not connect; an unknown protocol throws and the outer catch
                        // ends the pass.
                        if (parameters.CommunicationProtocol == CentralSystemCommProtocolEnum.Zenvibex1_0)
                            WebServiceCall(parameters);
                        else if (parameters.CommunicationProtocol == CentralSystemCommProtocolEnum.OCPP1_6)
                            WebServiceCall_OCPP1_6(parameters);
                        else
                            throw new Exception(string.Format("Protocol {0} not supported.", parameters.CommunicationProtocol));

                        if (parameters.WasConnectionSuccessful)
                            break;
                        else if (tryNumber < 1)
                        {
                            _log.Error("Could not send {0} due to connection problems. Retrying in 10s...", parameters.ActionDetailsForDebug);
                            // Blocks this timer thread for 10 s while _isResending stays set, so
                            // no other resend pass starts meanwhile.
                            Thread.Sleep(10000);//sleep for 10 s. No one will wait for resending.
                        }
                    }                    

                    // Both attempts failed, so this call and everything behind it stay in the list
                    // for the next tick; returning here also skips the FlushEvents at the end.
                    if (!parameters.WasConnectionSuccessful)
                    {
                        _log.Error("Could not send {0} due to connection problems. Skipping {1} more unsent web service calls",
                            parameters.ActionDetailsForDebug, UnsentWebServiceParameters.Current.List.Count - 1);
                        return;
                    }

                    // remove sent parameters from the list
                    lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.List.Remove(parameters); }
                    // Only sent calls are counted; dropped ones are removed through continue
                    // without touching this counter.
                    removedItems++;

                    //in some cases we want to update data after resend
                    if (authenticateUserParameters != null)
                    {
                        // Result now holds the server's answer; tempUserId still holds the
                        // temporary id captured before the call.
                        if (authenticateUserParameters.Result == null)
                            _log.Warn("ResendTimer_Tick: AuthenticateUserParameters.Result is null");
                        else
                        {
                            // Converts the raw response into the enum used by the switch below,
                            // the same mapping used elsewhere for live answers.
                            UserAuthOnResponseErrorEnum authResult = Zenvibex.ObraNia.ChargingStation.Common.Utils.GetUserAuthOnResponseErrorEnum(_log, authenticateUserParameters.Result);
                            int userId = 0;
                            int userIdentificationId = 0;

                            // Outcomes where the server knows the card replace the temporary user
                            // id with the server's ids, falling back to the dummy settings for
                            // missing parts; outcomes where the user stays unknown replace it with
                            // the dummy ids, so queued charging starts with that temporary id can
                            // still be sent.
                            switch (authResult)
                            {
                                case UserAuthOnResponseErrorEnum.OK_0:
                                case UserAuthOnResponseErrorEnum.LoginFailedDisabledUser_2:
                                case UserAuthOnResponseErrorEnum.LoginFailedContractEnded_3:
                                case UserAuthOnResponseErrorEnum.LoginFailedContractEnded_4:
                                case UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5:
                                case UserAuthOnResponseErrorEnum.LoginFailedIdHasNoContract_6:
                                case UserAuthOnResponseErrorEnum.LoginFailedContractEnded_7:
                                    //but we know him
                                    _log.Debug("AuthenticateUser for {0} got {1} on resend.", authenticateUserParameters.CardNumber, authResult);
                                    
                                    //replace temporary numbers with real UserId and UserIdentificationId received from central system
                                    if (!authenticateUserParameters.Result.UserId.HasValue)
                                    {
                                        userId = ChStatSettings.Current.DummyUserId;
                                        _log.Warn("ResendTimer_Tick: AuthenticateUserParameters.Result.UserId is null. Will use DummyUserId ({0}) instead.", userId);
                                    }
                                    else
                                        userId = authenticateUserParameters.Result.UserId.Value;

                                    if (!authenticateUserParameters.Result.UserIdentificationId.HasValue)
                                    {
                                        userIdentificationId = ChStatSettings.Current.DummyUserIdentificationId;
                                        _log.Warn("ResendTimer_Tick: AuthenticateUserParameters.Result.UserIdentificationId is null. Will use DummyUserIdentificationId ({0}) instead.", 
                                            userIdentificationId);
                                    }
                                    else
                                    {
                                        userIdentificationId = authenticateUserParameters.Result.UserIdentificationId.Value;
                                    }
                                    // Rewrites queued BeforeStartedCharging calls carrying
                                    // tempUserId and notifies the registered delegate.
                                    UpdateTemporaryUserId(tempUserId, userId, userIdentificationId, authenticateUserParameters.TimeStamp);
                                    break;
                                case UserAuthOnResponseErrorEnum.UnknownErrorCode:
                                case UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1:
                                case UserAuthOnResponseErrorEnum.LoginFailedTryAgain_8:
                                    //he is still unknown, but the temporary userId must be updated
                                    _log.Debug("AuthenticateUser for {0} got {1} on resend. We couldn't get a userId so we assign dummy values.", authenticateUserParameters.CardNumber, authResult);
                                    userId = ChStatSettings.Current.DummyUserId;
                                    userIdentificationId = ChStatSettings.Current.DummyUserIdentificationId;
                                    // Even an unknown user gets real-looking ids, so the charging
                                    // record queued under the temporary id is not dropped at the
                                    // head of the list.
                                    UpdateTemporaryUserId(tempUserId, userId, userIdentificationId, authenticateUserParameters.TimeStamp);
                                    break;
                                // These values are produced locally for offline or missing
                                // answers, never by a server response, so the temporary id is left
                                // unchanged and queued calls that use it will be dropped.
                                case UserAuthOnResponseErrorEnum.OK_StationIsOffline:
                                case UserAuthOnResponseErrorEnum.AuthResponseIsNull:
                                case UserAuthOnResponseErrorEnum.ErrorIsNull:
                                    _log.Error("AuthenticateUser for {0} got {1} on resend. This shouldn't be possible.", authenticateUserParameters.CardNumber, authResult);
                                    break;
                                default:
                                    _log.Error("Not implemented: " + authResult);
                                    break;
                            }

                            //update blacklist
                            IdentificationType idType = (authenticateUserParameters.IdentificationType == "RFID") ? IdentificationType.RFID : IdentificationType.CarId;
                            // The identification type string "RFID" maps to RFID and anything else
                            // to CarId. As in AuthenticateUser's live path, OK removes the card
                            // from the blacklist, LoginFailedTryAgain_8 leaves it unchanged, and
                            // every other outcome adds it, so later offline attempts with that
                            // card are refused.
                            if (authResult == UserAuthOnResponseErrorEnum.OK_0)
                                UserBlackList.Current.Remove(idType, authenticateUserParameters.CardNumber);
                            else if (authResult != UserAuthOnResponseErrorEnum.LoginFailedTryAgain_8)
                                UserBlackList.Current.Add(idType, authenticateUserParameters.CardNumber);
                        }
                    }
                    else if (ocpp1_6_authorizeParameters != null)
                    {
                        //blacklist from resend
                        if (ocpp1_6_authorizeParameters.Result == null)
                            _log.Warn("ResendTimer_Tick: OCPP1_6_AuthorizeParameters.Result is null");
                        else if (ocpp1_6_authorizeParameters.Result.status == AuthorizationStatus.Accepted || ocpp1_6_authorizeParameters.Result.status == AuthorizationStatus.ConcurrentTx)
                            UserBlackList.Current.Remove(ocpp1_6_authorizeParameters.IdentificationType, ocpp1_6_authorizeParameters.IdTag);
                        else
                            UserBlackList.Current.Add(ocpp1_6_authorizeParameters.IdentificationType, ocpp1_6_authorizeParameters.IdTag);
                    }
                    else if (getStartChargingDataParameters != null)
                    {
                        //in this case we neeed to update tempId before resend
                        if (getStartChargingDataParameters.Result == null)
                            _log.Warn("ResendTimer_Tick: GetStartChargingDataParameters.Result is null");
                        else
                            UpdateTemporaryChargingId(tempIdBeforeResend, getStartChargingDataParameters.Result.ChargId, getStartChargingDataParameters.ChargingStarted);
                    }
                    else if (ocpp1_6_startTransactionParameters != null)
                    {
                        // For an offline-started OCPP transaction, replaces the temporary id
                        // captured before the call with the transaction id the server just
                        // returned, in queued StopTransaction calls and through the registered
                        // delegate.
                        UpdateTemporaryChargingId(tempIdBeforeResend, ocpp1_6_startTransactionParameters.Result_TransactionId, ocpp1_6_startTransactionParameters.ChargingStarted);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the pass; an item not yet removed stays at the head and is
                // tried again on the next tick.
                _log.ErrorException("debug path: " + debugPath, ex);
            }
            finally
            {
                // The list is written back only after at least one successful resend, under the
                // same lock that guards the in-memory list.
                if (removedItems > 0)
                {
                    lock (_lockMonitoringHelper)
                    {
                        UnsentWebServiceParameters.WriteToFile(_log);
                    }
                    _log.Info("Successfuly resent {0} web service calls", removedItems);
                }

                // Cleared in finally so an exception or an early return cannot leave later ticks
                // blocked for good.
                _isResending = false;
            }

            // Force flush of events queue - useful if web service access wasn't available previously and has just became
            // available. Otherwise events might get stranded in the queue because events are only queued after they occur,
            // and none might occur until charge-centre communication is repaired.
            if (_wasLastConnectionSuccessful) FlushEvents();
        }

        /// <summary>
        /// Rewrites every queued AfterFinishedCharging and OCPP StopTransaction call that still
        /// carries the given temporary id to the real id and clears its temporary flag, so
        /// ResendTimer_Tick sends it instead of dropping it; then passes both ids to the registered
        /// delegate. chargingStarted is only logged. Example: a queued stop with id -12345 becomes
        /// id 678 after a start that returned 678.
        /// </summary>
        private static void UpdateTemporaryChargingId(int temporaryChargingId, int realChargingId, DateTime chargingStarted)
        {
            string debugPath = "";
            try
            {
                _log.Debug("UpdateTemporaryChargingId (temporaryChargingId={0}, realChargingId={1}, charging started={2})", temporaryChargingId, realChargingId, chargingStarted.ToString());

                // if there are no unsent parameters then exit method
                if (UnsentWebServiceParameters.Current.List == null)
                {
                    // Nothing to rewrite, and the delegate is not called in this case.
                    _log.Debug("Exiting UpdateTemporaryChargingId because state.UnsentWebServiceParameters == null");
                    return;
                }

                //update 'AfterFinishedCharging' and 'StopTransaction' when necessary after GetStartChargingData/BeforeStartedCharging or StartTransaction with temporary chargingId              
                lock (_lockMonitoringHelper)
                {
                    // Enumerated under the lock so a concurrent AddToList or removal cannot change
                    // the list during the foreach, which would throw.
                    foreach (WebServiceParameters parameters in UnsentWebServiceParameters.Current.List)
                    {
                        if (parameters == null)
                            debugPath = "null item";
                        else
                            debugPath = parameters.GetType().ToString() + " ";
                        debugPath += parameters.ToString();

                        if (parameters is AfterFinishedChargingParameters)
                        {
                            // AfterFinishedCharging with temporary ChargingId will be queue behind GetStartChargingData/BeforeStartedCharging with temporary ChargingId, 
                            // therefore we don't have to check if chargingStarted is equal in GetStartChargingData/BeforeStartedCharging and AfterFinishedCharging
                            var afterFinishedChargingParams = parameters as AfterFinishedChargingParameters;                            
                            // Both the temporary flag and the id value must match; items already
                            // carrying a real id are left alone.
                            if (afterFinishedChargingParams.IsTemporaryChargingId && afterFinishedChargingParams.ChargingId == temporaryChargingId)
                            {
                                afterFinishedChargingParams.IsTemporaryChargingId = false;
                                afterFinishedChargingParams.ChargingId = realChargingId;
                            }
                        }
                        else if (parameters is OCPP1_6_StopTransactionParameters)
                        {
                            var ocpp1_6_stopTransactionParams = parameters as OCPP1_6_StopTransactionParameters;
                            // StopTransaction with temporary transactionId will be queue behind StartTransaction with temporary transactionId and both have the same "ChargingStarted" time.

                            if (ocpp1_6_stopTransactionParams.IsTemporaryTransactionId && ocpp1_6_stopTransactionParams.TransactionId == temporaryChargingId)
                            {
                                ocpp1_6_stopTransactionParams.IsTemporaryTransactionId = false;
                                ocpp1_6_stopTransactionParams.TransactionId = realChargingId;
                            }
                        }
                    }
                }

                // Without a registered delegate, the queued calls are still rewritten but the rest
                // of the station keeps the temporary id.
                if (_methodToUpdateTemporaryChargingId == null)
                    _log.Error("_methodToUpdateTemporaryChargingId is null");
                else
                    _methodToUpdateTemporaryChargingId(temporaryChargingId, realChargingId);
            }
            catch (Exception ex)
            {
                _log.ErrorException("debug path: " + debugPath, ex);
            }
        }

        /// <summary>
        /// Replaces a temporary user id with the real user and identification ids in every queued
        /// BeforeStartedCharging call still marked temporary, then notifies the registered
        /// delegate; authenticationTime is only logged. Example: temporary -500 with real user 42
        /// and identification 77 sets UserId 42, UserIdentificationId 77 and clears
        /// IsTemporaryUserId in each match.
        /// </summary>
        private static void UpdateTemporaryUserId(int temporaryUserId, int realUserId, int realIdentificationId, DateTime authenticationTime)
        {
            try
            {
                _log.Debug("UpdateTemporaryUserId (temporaryUserId={0}, realUserId={1}, realIdentificationId={2}, time of authentication={3})", temporaryUserId, realUserId, realIdentificationId, authenticationTime.ToString());

                StationState state = StationState.Current;

                //update 'GetStartChargingDataParameters' that were queued with the temporary user id
                lock (_lockMonitoringHelper)
                {
                    // Enumerated under the lock for the same reason as in
                    // UpdateTemporaryChargingId.
                    foreach (WebServiceParameters parameters in UnsentWebServiceParameters.Current.List)
                    {
                        if (parameters is GetStartChargingDataParameters)
                        {
                            var getStartChargingDataParams = parameters as GetStartChargingDataParameters;
                            // A match needs both the flag and the exact temporary value.
                            if (getStartChargingDataParams.IsTemporaryUserId && (getStartChargingDataParams.UserId == temporaryUserId))
                            {
                                getStartChargingDataParams.IsTemporaryUserId = false;
                                getStartChargingDataParams.UserId = realUserId;
                                getStartChargingDataParams.UserIdentificationId = realIdentificationId;
                            }
                        }
                    }
                }

                // Called after the queued calls are rewritten, whether or not any matched.
                if (_methodToUpdateTemporaryUserId == null)
                    _log.Error("_methodToUpdateTemporaryUserId is null");
                else
                    _methodToUpdateTemporaryUserId(temporaryUserId, realUserId, realIdentificationId);
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the resend loop continues.
                _log.ErrorException("", ex);
            }
        }
        #endregion

        #region Event Bundling
        /// <summary>
        /// Fires after the bundling delay set in SendEvent. _isBundlingTimerSet is cleared first,
        /// under the lock, so a non-urgent event arriving while this pass sends can arm a fresh
        /// delay instead of relying on a tick that has already run.
        /// </summary>
        private static void EventBundlingTimer_Tick(object stateInfo)
        {
            lock (_lockEventBundling)
            {
                _isBundlingTimerSet = false;
                // A previous tick is still sending, so this one returns and leaves the events for
                // the running pass or a later send.
                if (_isEventBundlingTimerTickExecuting)
                {
                    _log.Warn("EventBundlingTimer_Tick is already executing");
                    return;
                }
                else
                    _isEventBundlingTimerTickExecuting = true;
            }

            try
            {
                // Sends everything queued, not only the events that armed the timer.
                SendEvents();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
                // Cleared in finally so an exception in SendEvents cannot stop later ticks from
                // sending.
                lock (_lockEventBundling) { _isEventBundlingTimerTickExecuting = false; }
            }
        }
        #endregion

        #region Events interface
        /// <summary>
        /// Sends queued events to the server
        /// </summary>
        public static void FlushEvents()
        {
            // Public way to send queued events without waiting for the bundling delay;
            // ResendTimer_Tick also calls it when the link is up.
            if (_isDisposed)
                return;

            SendEvents();
        }
        /// <summary>
        /// Add to queue, but don't try to send. Flush will send unless other conditions are met.
        /// </summary>
        /// <param name="eventType">Event type.</param>
        /// <param name="socketCode">Socket code.</param>
        /// <param name="eventValue">Event value.</param>
        /// <param name="socketStatus">Socket status.</param>
        /// <remarks>Event is serialized to EventQueue and will be sent to WebService when connection become available.</remarks>
        public static void QueueEventWithoutSending(EventType eventType, string socketCode = "", string eventValue = "", ChargingStatusEnum? socketStatus = null)
        {
            // Unlike SendEvent it never starts a send or arms the bundling timer, which is why
            // ConnectionFailed can call it while holding _lockMonitoringHelper; the event leaves
            // with the next flush, tick or urgent event.
            if (_isDisposed)
                return;

            // In SmartV2G mode the event is dropped before the status cache is touched or anything
            // is logged.
            if (ChStatSettings.Current.SmartV2G)//don't write these events to queue. 
                return;

            try
            {
                // Callers such as ConnectionFailed pass null; the value returned by the cache is
                // what gets recorded.
                socketStatus = _chargingStatusCache.UpdateIfNeeded(socketCode, socketStatus);

                Utils.Info(_log, "Socket: {0} Event: {1} ({2}) {3} Socket status: {4}", socketCode, eventType, (int)eventType, eventValue, socketStatus);

                ChargingStationEvent chargingStationEvent = new ChargingStationEvent();
                chargingStationEvent.ChStatCode = ChStatSettings.Current.StationCode;
                chargingStationEvent.ChSocCode = socketCode;
                chargingStationEvent.EventType = eventType;
                chargingStationEvent.EventValue = eventValue;
                chargingStationEvent.SocketStatus = socketStatus.Value;
                // The timestamp is taken at queue time, so an event sent hours later still carries
                // the moment it occurred.
                chargingStationEvent.TStamp = Utils.GetTimeStamp();

                // Exceptions from building or queuing are logged below and the event is lost.
                _eventQueue.QueueEvent(chargingStationEvent);
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not queue event " + eventType, ex);
            }
        }
        /// <summary>
        /// Runs SendEvent on a pool thread so the caller does not wait for an urgent send; the
        /// logger travels as the work-item state and is used only if SendEvent throws.
        /// </summary>
        public static void SendEventAsync(EventType eventType, string socketCode, string eventValue, ChargingStatusEnum? socketStatus)
        {
            ThreadPool.QueueUserWorkItem((logObj) => 
            {
                try
                {
                    SendEvent(eventType, socketCode, eventValue, socketStatus);
                }
                catch (Exception ex)
                {
                    ZenvibexLogger log = logObj as ZenvibexLogger;
                    if (log != null)
                        log.ErrorException("SendEventAsync failed:", ex);
                }
            }, _log);
        }
        /// <summary>
        /// Queues the event, then either sends at once on the caller's thread for urgent types or
        /// arms the bundling timer so events arriving within the interval leave together.
        /// </summary>
        public static void SendEvent(EventType eventType, string socketCode, string eventValue = "", ChargingStatusEnum? socketStatus = null)
        {
            if (_isDisposed)
                return;

            try
            {
                // The returned status replaces the argument, so a null from the caller becomes
                // whatever the cache supplies.
                socketStatus = _chargingStatusCache.UpdateIfNeeded(socketCode, socketStatus);

                Utils.Info(_log, "Socket: {0} Event: {1} ({2}) {3} Socket status: {4}", socketCode, eventType, (int)eventType, eventValue, socketStatus.Value.ToString());

                // In SmartV2G mode the event is logged but neither queued nor sent, and no timer
                // is armed.
                if (ChStatSettings.Current.SmartV2G)//don't write these events to queue. 
                    return;                

                ChargingStationEvent chargingStationEvent = new ChargingStationEvent();
                chargingStationEvent.ChStatCode = ChStatSettings.Current.StationCode;
                chargingStationEvent.ChSocCode = socketCode;
                chargingStationEvent.EventType = eventType;
                chargingStationEvent.EventValue = eventValue;
                chargingStationEvent.SocketStatus = socketStatus.Value;
                chargingStationEvent.TStamp = Utils.GetTimeStamp();

                _eventQueue.QueueEvent(chargingStationEvent);
            }
            catch (Exception ex)
            {
                _log.ErrorException("Error while writing event " + eventType.ToString() + " to file.", ex);
            }

            // Reached even when queueing failed above, so an urgent send may go out without this
            // event.
            if (IsUrgent(eventType))
            {
                SendEvents();
            }
            else
            {
                lock (_lockEventBundling)
                {
                    // Only the first non-urgent event after a tick arms the timer; later ones ride
                    // along. Example: EventBundlingInterval 10 gives a due time of 10 000 ms and a
                    // period of 550 000 ms, so the timer also repeats every 550 s until the next
                    // arming resets it.
                    if (!_isBundlingTimerSet)
                    {
                        int dueTimeMilliSeconds = ChStatSettings.Current.EventBundlingInterval * 1000;
                        _eventBundlingTimer.Change(dueTimeMilliSeconds, dueTimeMilliSeconds * 55);
                        _isBundlingTimerSet = true;
                    }
                }
            }
        }

        #region helper methods for OCPP1_6
        /// <summary>
        /// Maps the station's socket state to the OCPP 1.6 ChargePointStatus reported in
        /// StatusNotification; OutOfOrder and any unlisted state both become Unavailable.
        /// </summary>
        private static ChargePointStatus ConvertToChargePointStatus(ChargingStatusEnum socketStatus)
        {
            switch (socketStatus)
            {
                case ChargingStatusEnum.NotCharging:
                    return ChargePointStatus.Available;
                case ChargingStatusEnum.StoppedCharging:
                    return ChargePointStatus.Finishing;
                case ChargingStatusEnum.Charging:
                    return ChargePointStatus.Charging;
                case ChargingStatusEnum.WaitingForCarReady:
                    return ChargePointStatus.Preparing;
                case ChargingStatusEnum.ChargingPaused:
                    return ChargePointStatus.SuspendedEVSE;
                case ChargingStatusEnum.HasErrors:
                    return ChargePointStatus.Faulted;
                case ChargingStatusEnum.OutOfOrder:
                    return ChargePointStatus.Unavailable;
                default:
                    return ChargePointStatus.Unavailable;
            }
        }
        /// <summary>
        /// Picks the OCPP 1.6 error code reported alongside each StatusNotification: informational
        /// events give NoError, fault events give the matching hardware code, and anything unlisted
        /// gives OtherError.
        /// </summary>
        private static ChargePointErrorCode ConvertToChargePointErrorCode(EventType eventType)
        {
            switch (eventType)
            {
                //No Error
                case EventType.UserLogInWithRFID:
                case EventType.UserLogOutWithRFID:
                case EventType.ChargingStartedRemotely:
                case EventType.RemoteStopOfCharging:
                case EventType.ChargingStarted:
                case EventType.ChargingEnded:
                case EventType.AuthenticationWithoutFreeSocket:
                case EventType.AuthenticationUnsuccessfull:
                case EventType.CablePluggedIn:
                case EventType.CablePluggedOut:
                case EventType.PlugWasNotPluggedInTimelyFashion:
                case EventType.PlugInsertedButNoAuthentication:
                case EventType.ReservationBecameActive:
                case EventType.NewReservationAccepted:
                case EventType.ReservationWasDropped:
                case EventType.ReservationUserAuthenticated:
                case EventType.AuthenticationPeriodElapsed:
                case EventType.UserDidntUnplugVehicleAfterCharging:
                case EventType.AuthenticatedUserDoesntHaveReservation:
                case EventType.StationInRestartSequence:
                case EventType.StationOutOfOperation:
                case EventType.ApplicationUpdateDowloaded:
                case EventType.InstallationStarted:
                case EventType.OperationsIsStarting:
                case EventType.UserAuthenticationFailed_UserBlocked:
                case EventType.UserAuthenticationFailed_ContractExpired:
                case EventType.UserAuthenticationFailed_UnknownIdentification:
                case EventType.NetworkSettingsWereResetToDefaultValues:
                case EventType.CouldNotStartChargingDueToPowerLimit:
                case EventType.PausedChargingDueToPowerLimit:
                case EventType.DsmPlanInEffectDuringCharging:
                case EventType.DsmPlanEndedDuringCharging:
                case EventType.PutInOperationSuccessful:
                case EventType.ConnectionWithControlCenterRestored:
                case EventType.PowerSupplyPhaseRegained:
                case EventType.ProtectionStateOK:
                case EventType.SelfTestOK:
                case EventType.ParkingFree:
                case EventType.ParkingOccupied:
                case EventType.DecreaseChargingPowerStart:
                case EventType.DecreaseChargingPowerEnd:
                case EventType.RCDAutoreclosureStart:
                case EventType.RCDAutoreclosureFinishedOK:
                case EventType.OcppStatusNotification:
                    // Everything above is an informational event and carries no error in the
                    // notification.
                    return ChargePointErrorCode.NoError;
                //Issue with charging station because of power errors
                case EventType.NoEnergyFlowAfterChargingStarted:
                case EventType.NoEnergyFlowWhileCharging:
                case EventType.ContactorDidntTurnOn:
                case EventType.ContactorDidntTurnOff:
                case EventType.NoElectricalFeedbackDuringCharging:
                case EventType.SomePhasesDontHaveFeedback:
                case EventType.ContactorWasOnWhileNotCharging:
                case EventType.FeedbackRemainedWhileNotCharging:
                    // Contactor and energy-feedback faults are all reported as a power switch
                    // failure.
                    return ChargePointErrorCode.PowerSwitchFailure;
                //Issue with charging station because of ground protection
                case EventType.GroundProtectionError:
                    return ChargePointErrorCode.GroundFailure;
                //Issue with charging station because temperature is too high
                case EventType.TemperatureHigh:
                    return ChargePointErrorCode.HighTemperature;
                //Issue with charging station because of NFC
                case EventType.ErrorInCommunicationWithRFID:
                    return ChargePointErrorCode.ReaderFailure;
                //Issue with charging station or electronic vehicle because of overcurrent
                case EventType.OvercurrentProtectionError:
                case EventType.CurrentTooHighButNooneIsCharging:
                case EventType.CurrentTooHigh:
                    return ChargePointErrorCode.OverCurrentFailure;
                //Other errors - Issue with charging station
                case EventType.UnexpectedEndOfCharging:
                case EventType.RemoteStartOfChargingNotSuccessfull:
                case EventType.ProtectionError:
                case EventType.OvervoltageProtectionError:
                case EventType.DoorsOpen:
                case EventType.TemperatureLow:
                case EventType.MoistureHigh:
                case EventType.MechanicalBreakingError:
                case EventType.ErrorWhileSettingConfiguration:
                case EventType.ErrorWhileStartingStation:
                case EventType.ErrorInCommunicationWithControlCenter:
                case EventType.ErrorInMsmq:
                case EventType.ErrorInStationWebService:
                case EventType.GeneralFaultOnStation:
                case EventType.ApplicationUpdateCouldNotBeDownloaded:
                case EventType.LicenceFileWasNotTransferedSuccessfuly:
                case EventType.BeforeStartedCharging_ChargingIdWasZero:
                case EventType.BeforeStartedCharging_ReturnedNull:
                case EventType.ErrorDuringInstallation:
                case EventType.MissingLanguageFile:
                case EventType.CouldNotOpenPortForModbusCommunication:
                case EventType.ModbusSlaveDidntAcknowledgeCommandToLights:
                case EventType.CouldNotSetMaximumCurrent:
                case EventType.CouldNotSendSignalForCarToGetReady:
                case EventType.CouldNotCloseChargingRecord:
                case EventType.CouldNotReadIecFlags:
                case EventType.UnexpectedException:
                case EventType.PutInOperationFailed:
                case EventType.DatabaseError:
                case EventType.SelfTestError:
                case EventType.RCDAutoreclosureError:
                    // Faults without a dedicated OCPP code are grouped as OtherError, the same as
                    // the default branch.
                    return ChargePointErrorCode.OtherError;
                //Issue with energy meter
                case EventType.ErrorInCommunicationWithEnergyMeter:
                case EventType.BadCurrentReadings:
                case EventType.CouldNotConfigureOpticalMeterReader:
                    // Meter communication and reading faults map to the meter failure code.
                    return ChargePointErrorCode.PowerMeterFailure;
                //Station control error
                case EventType.RestartStationFailed:
                    return ChargePointErrorCode.ResetFailure;
                //Default
                default:
                    // New event types fall here until they are added to a group above.
                    return ChargePointErrorCode.OtherError;
            }
        }
        #endregion

        /// <summary>
        /// A new SOAP proxy for each call, disposed by the caller; the timeout is given in seconds
        /// and converted to milliseconds, e.g. 30 becomes 30 000.
        /// </summary>
        private static MonitoringWS.Service GetProxy(int timeoutSeconds)
        {
            return new MonitoringWS.Service()
            {
                Url = ChStatSettings.Current.MonitoringWSAddress,
                Timeout = timeoutSeconds * 1000
            };
        }
        /// <summary>
        /// Sends a single event straight to the MonitoringWS service with an empty socket code,
        /// bypassing EventQueue, so nothing is kept for a retry if the call fails; the outcome
        /// still updates the shared connection state.
        /// </summary>
        private static void EmergencySendEvent(int eventType, string eventValue)
        {
            if (ChStatSettings.Current.SmartV2G)//don't write these events to queue. 
                return;
            
            MonitoringWS.Service service = null;
            Utils.Info(_log, "Sending with EmergencySendEvent...{0} {1}", eventType, eventValue);
            Stopwatch sw = new Stopwatch();
            try
            {
                MonitoringWS.ChStatEvent chStatEvent = new MonitoringWS.ChStatEvent();
                chStatEvent.ChSocCode = "";
                chStatEvent.ChStatCode = ChStatSettings.Current.StationCode;
                chStatEvent.EventType = eventType;
                chStatEvent.EventValue = eventValue;
                chStatEvent.TStamp = Utils.GetTimeStamp();

                // Uses the regular monitoring timeout, not the authentication timeout.
                service = GetProxy(ChStatSettings.Current.MonitoringCommunicationTimeoutSeconds);
                sw.Start();
                service.StoreChStatEvents(new MonitoringWS.ChStatEvent[] { chStatEvent });
                // isFirstSend true only changes the log wording to "Sending".
                ConnectionSuccessful("EmergencySendEvent", sw, true);
            }
            catch (Exception ex)
            {
                ConnectionFailed("EmergencySendEvent", sw, true, ex);
            }
            finally
            {
                if (service != null)
                    service.Dispose();
            }
        }
        /// <summary>
        /// Single entry for all event sending; WaitUntilQueued runs first so events handed to the
        /// queue just before this call are included in the pass.
        /// </summary>
        private static void SendEvents()
        {
            if (_isDisposed || ChStatSettings.Current.SmartV2G)
                return;

            _eventQueue.WaitUntilQueued();
            // Only the two listed protocols send events; any other value does nothing.
            if (_commProtocol == CentralSystemCommProtocolEnum.Zenvibex1_0)
                SendEvents_Zenvibex1_0();
            else if (_commProtocol == CentralSystemCommProtocolEnum.OCPP1_6)
                OCPP1_6_SendEvents();
        }
        /// <summary>
        /// Reads every queued event and sends consecutive batches of _eventBatchSize, counting how
        /// many from the front were sent; the finally removes exactly that many, so a failure
        /// midway keeps the unsent tail, in order, for the next pass.
        /// </summary>
        private static void SendEvents_Zenvibex1_0()
        {
            lock (_lockEventBundling)
            {
                // Another pass is already sending; returning avoids sending the same front events
                // twice.
                if (_isSendingEvents)
                {
                    _log.Warn("SendEvents() is already executing");
                    return;
                }
                else
                    _isSendingEvents = true;
            }

            Stopwatch wholeMethodSw = new Stopwatch();
            try
            {
                wholeMethodSw.Start();
                // The read list is a snapshot; events queued after this line wait for the next
                // pass.
                List<ChargingStationEvent> eventsListInQueue = _eventQueue.GetEvents();

                #region have you got events to send?
                // An empty queue returns without contacting the server, and the finally still
                // clears _isSendingEvents.
                if (eventsListInQueue == null || eventsListInQueue.Count() == 0)
                    return;
                #endregion

                MonitoringWS.Service proxy = null;
                int eventsSent = 0;                
                int eventsCountToBeSent = 0;
                Stopwatch callSw = new Stopwatch();

                try
                {
                    proxy = GetProxy(ChStatSettings.Current.MonitoringCommunicationTimeoutSeconds);
                    // Loops until all snapshot events are sent or an exception stops it; the
                    // catches below end the loop.
                    while (eventsSent < eventsListInQueue.Count())
                    {
                        // compute amount of events that we want to send. Take into account that they're send in batches and
                        // on the other hand we still want to make it possible to remove these events from the queue even if
                        // process is spontaneousely terminated (this is why they're send in batches).

                        int eventsUnsent = eventsListInQueue.Count() - eventsSent;
                        // Example: 23 events with batch size 10 go out as 10, 10 and 3.
                        eventsCountToBeSent = eventsUnsent >= _eventBatchSize ? _eventBatchSize : eventsUnsent;

                        // GetRange copies the slice; the queue itself is only shortened in the
                        // finally.
                        List<ChargingStationEvent> eventsHeapToBeSent = eventsListInQueue.GetRange(eventsSent, eventsCountToBeSent);

                        #region Send events
                        _log.Debug("Sending " + eventsCountToBeSent + " event(s):");
                        MonitoringWS.ChStatEvent[] monitoringChStatEvents = new MonitoringWS.ChStatEvent[eventsHeapToBeSent.Count];
                        for (int i = 0; i < eventsHeapToBeSent.Count; i++)
                        {
                            // Logs each event's timestamp and type before conversion to the
                            // service's event shape.
                            _log.Debug("{0}: type {1}", eventsHeapToBeSent[i].TStamp, eventsHeapToBeSent[i].EventType);//maybe not the fastest in serialization, but helps to see what's going on
                            monitoringChStatEvents[i] = new MonitoringWS.ChStatEvent() 
                            {
                                ChStatCode = eventsHeapToBeSent[i].ChStatCode,
                                ChSocCode = eventsHeapToBeSent[i].ChSocCode,
                                EventType = (int)eventsHeapToBeSent[i].EventType,
                                EventValue = eventsHeapToBeSent[i].EventValue,
                                TStamp = eventsHeapToBeSent[i].TStamp
                            };
                        }
                        callSw.Start();
                        // Only one batch per call, so a crash after this call can at worst lose
                        // track of one batch.
                        proxy.StoreChStatEvents(monitoringChStatEvents);
                        // Advanced only after the service accepted the batch, so the removal count
                        // never covers an unsent batch.
                        eventsSent += eventsCountToBeSent;

                        ConnectionSuccessful("events", callSw, false);
                        // Each success grows the batch by two up to ten, recovering from earlier
                        // halving: 1, 3, 5, 7, 9, 10.
                        _eventBatchSize += 2;
                        if (_eventBatchSize > 10) _eventBatchSize = 10;
                        #endregion
                    }
                }
                catch (SoapException soapEx)
                {
                    // A SOAP fault means the server was reached and rejected the batch, so the
                    // link counts as up and the rejected batch is counted as sent and removed, so
                    // it does not block the queue on every pass; remaining events wait for the
                    // next pass.
                    ConnectionSuccessful("events", callSw, false);
                    _log.ErrorException("Got SoapException while sending " + eventsCountToBeSent + " events. Will remove these events from queue.", soapEx);
                    eventsSent += eventsCountToBeSent;
                }
                catch (Exception ex)
                {
                    // A connection failure halves the batch size (10, 5, 2, 1) so the next pass
                    // tries smaller calls; the unsent events stay queued.
                    ConnectionFailed("events", callSw, false, ex);
                    if (_eventBatchSize > 1) _eventBatchSize /= 2;
                    _log.Error("Could not send a batch of " + eventsCountToBeSent + " events. We have " + (eventsListInQueue.Count() - eventsSent) + " events still waiting in queue. " + ex.GetType().ToString());
                }
                finally
                {
                    // Disposed before removal so the proxy is released even if removal throws.
                    if (proxy != null)
                        proxy.Dispose();

                    // remove sent events from list events
                    try
                    {
                        if (eventsSent > 0)
                        {
                            // Removes from the front exactly the number of events sent or rejected
                            // by a fault in this pass.
                            _eventQueue.RemoveEventsFromQueue(eventsSent);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Could not remove " + eventsSent + " events from queue", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
                // Cleared in finally so an exception cannot leave every later send returning
                // early.
                lock (_lockEventBundling)
                {
                    _isSendingEvents = false;
                }
            }

            wholeMethodSw.Stop();
            // Early returns inside the try skip this timing log.
            Utils.Debug(_log, "SendEvents took {0:0.0} s", wholeMethodSw.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Only these three event types skip bundling and are sent immediately by SendEvent.
        /// </summary>
        private static bool IsUrgent(EventType eventType) 
        {
            EventType[] urgentEvents = 
            {
                EventType.ErrorWhileSettingConfiguration,
                EventType.ErrorWhileStartingStation,
                EventType.ErrorInMsmq
            };

            if (urgentEvents.Contains(eventType))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Debug text becomes a SystemDebugMessage event only when RemoteDebugging is enabled; it
        /// is not urgent, so it waits for the bundling timer.
        /// </summary>
        public static void SendDebugMessage(string message)
        {
            if (ChStatSettings.Current.RemoteDebugging)
            {
                SendEvent(EventType.SystemDebugMessage, "", message, null);
            }
        }
        #endregion

        /// <summary>
        /// Runs at most once. The flag is set before anything is disposed so concurrent entry
        /// points return early; errors during disposal are swallowed so shutdown continues.
        /// </summary>
        public static void DisposeResources()
        {
            if (!_isDisposed)
            {
                try
                {
                    _isDisposed = true;
                    _log.Info("MonitoringHelper.DisposeResources()");
                    _eventQueue.StopProcessingQueue();
                    _eventQueue.Dispose();
                    _eventBundlingTimer.Dispose();
                    _resendTimer.Dispose();
                    _ocppHeartbeatTimer.Dispose();
                }
                catch { }
            }
        }

        #region Web Services
        #region Authentication

        // prevent hackers from trying to guess cards.
        static Queue<Stopwatch> _recentAuthenticationAttempts = new Queue<Stopwatch>();
        
        /// <summary>
        /// Sends user ID (from NFC card or other identification mean) for authentication.
        /// </summary>
        /// <param name="cardNumber">ID number provided by user.</param>
        /// <param name="socketCode">Socket code.</param>
        /// <param name="identificationType">Identification type.</param>
        /// <returns>Returns object which contains response from monitoring DB server about authentication and userId if authentication is successful.</returns>
        /// <remarks>Errors are recorded to local file if connection to webservice is unavailable or data can't be transfered to webservice. </remarks>
        public static MonitoringWS.UserAuthOnResponse AuthenticateUser(string cardNumber, string socketCode, string identificationType)
        {
            // Returns null after disposal, the same value a throttled attempt returns.
            if (_isDisposed) return null;

            // Each attempt enqueues a running stopwatch. Once more than AuthenticationCountLimit
            // are queued, entries older than AuthenticationCountPeriodMinutes are dropped from the
            // front, and if still over the limit the attempt is refused before contacting the
            // server. Example: limit 5, period 1: six attempts within a minute pass, the seventh
            // returns null. Refused attempts are not enqueued, so they do not extend the block.
            int authenticationCountLimit = ChStatSettings.Current.AuthenticationCountLimit;
            if (_recentAuthenticationAttempts.Count > authenticationCountLimit)
            {
                int totalTimeMilisecondsToCheck = ChStatSettings.Current.AuthenticationCountPeriodMinutes * 60 * 1000;
                while (_recentAuthenticationAttempts.Count > 0 && _recentAuthenticationAttempts.Peek().ElapsedMilliseconds > totalTimeMilisecondsToCheck)
                {
                    _recentAuthenticationAttempts.Dequeue();
                }

                if (_recentAuthenticationAttempts.Count > authenticationCountLimit)
                {
                    _log.Warn("Ignoring authentication by {0} ({1} on socket {2} because there were more than {3} authentication attempts in last {4} minutes. Will return null UserAuthOnResponse.",
                            cardNumber, identificationType, socketCode, authenticationCountLimit, ChStatSettings.Current.AuthenticationCountPeriodMinutes);
                    return null;
                }
            }

            // The stopwatch's elapsed time is the age of this attempt in the throttling window.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            _recentAuthenticationAttempts.Enqueue(sw);

            // Uses AuthenticationCommTimeoutSeconds rather than the general monitoring timeout.
            AuthenticateUserParameters parameters = new AuthenticateUserParameters()
            {
                CardNumber = cardNumber,
                SocketCode = socketCode,
                AuthenticationMethodVersion = ChStatSettings.Current.AuthenticationMethodVersion,
                StationCode = ChStatSettings.Current.StationCode,
                IdentificationType = identificationType,
                 CommunicationTimeoutSeconds = ChStatSettings.Current.AuthenticationCommTimeoutSeconds
            };
            IdentificationType idType = (identificationType == "RFID") ? IdentificationType.RFID : IdentificationType.CarId;

            // True only when the server could not be reached; a SOAP fault or success both give
            // false.
            bool queueWebServiceCall = WebServiceCall(parameters);

            // The server was reached, so the blacklist is updated from its answer: OK removes the
            // card, LoginFailedTryAgain_8 leaves it, any other error adds it.
            if (parameters.WasConnectionSuccessful)
            {
                if (parameters.Result == null)
                {
                    _log.Error("WS call was successful, but UserAuthOnResponse is null");
                }
                else
                {
                    if (parameters.Result.Error == (int)UserAuthOnResponseErrorEnum.OK_0)
                        UserBlackList.Current.Remove(idType, parameters.CardNumber);
                    else if (parameters.Result.Error != (int)UserAuthOnResponseErrorEnum.LoginFailedTryAgain_8)
                        UserBlackList.Current.Add(idType, parameters.CardNumber);
                }
            }
            else
            {               
                // No server answer, so a local response is built; Error and ids decide whether
                // charging may start offline.
                parameters.Result = new MonitoringWS.UserAuthOnResponse();

                // A card blacklisted by an earlier server answer is refused offline as a disabled
                // id.
                if (UserBlackList.Current.IsBlacklisted(idType, parameters.CardNumber))
                {
                    _log.Warn("Revoked charging by user with {0} identification number: {1} because we found him in the black-list", parameters.IdentificationType, parameters.CardNumber);
                    parameters.Result.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5;
                }
                else
                {
                    // Offline acceptance: Next(int.MinValue, 0) yields a value from int.MinValue
                    // to -1, and this negative id marks the user as temporary until
                    // ResendTimer_Tick replaces it.
                    parameters.Result.Error = (int)UserAuthOnResponseErrorEnum.OK_StationIsOffline;

                    parameters.Result.UserId = _random.Next(int.MinValue, 0);
                    parameters.Result.UserIdentificationId = parameters.Result.UserId;
                    parameters.Result.UICulture = LanguageRes.DefaultCulture;

                    _log.Warn("Allowed charging by user with {0} identification number: {1} \r\nAssigned temporary UserId and UserIdentificationId: {2}", 
                        parameters.IdentificationType, parameters.CardNumber, parameters.Result.UserId);

                    // The call is stored for resending only on a connection failure; IsFirstSend
                    // false switches later logs to "Re-sending".
                    if (queueWebServiceCall)
                    {
                        parameters.IsFirstSend = false;

                        lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                        // Station state and unsent list are both persisted so the temporary id and
                        // the pending call stay consistent on disk.
                        StationState.Current.WriteToFile(_log);
                        UnsentWebServiceParameters.WriteToFile(_log);
                    }
                }
            }

            return parameters.Result;

        }
        #endregion

        #region ChargingStart

        /// <summary>
        /// Sends request for charging - charging data is queried.
        /// </summary>
        /// <param name="socketCode">Socket code.</param>
        /// <param name="userIdentificationId">Identification number (e.g. card number) of user that has placed request for charging.</param>
        /// <param name="userId">User ID in monitoring database.</param>
        /// <param name="meterValue">Energy meter value as shown on meter at time of request for charging.</param>
        /// <returns>Returns object which contains charging ID which uniquely identifies each charging process and charging tariff.</returns>
        /// <remarks>Errors are recorded to local file if connection to webservice is unavailable or data can't be transfered to webservice. </remarks>
        public static MonitoringWS.UserChargStartResponse GetStartChargingData(string socketCode, int? userIdentificationId, int userId, bool isTemporaryUserId, float meterValue, DateTime chargingStarted, long? reservationId, out bool isTemporaryChargingId)
        {
            
            // Set before the disposal check so the out parameter is assigned on every return; a
            // temporary user id implies a temporary charging id.
            isTemporaryChargingId = isTemporaryUserId;//at this point we don't know if we can get real id or not.
            
            if (_isDisposed) return null;
            
            // Nullable ids are shown as "NULL" in the log.
            string userIdentificationIdString = userIdentificationId.HasValue ? userIdentificationId.Value.ToString() : "NULL";
            string reservationIdString = reservationId.HasValue ? reservationId.Value.ToString() : "NULL";
            _log.Debug("GetStartChargingData(socket {0}, userIdentificationId={1}, userId={2}, isTemporaryUserId={3}, meterValue={4}, chargingStarted={5}, reservationId={6})",
                socketCode,
                userIdentificationIdString,
                userId,
                isTemporaryUserId,
                meterValue,
                chargingStarted,
                reservationIdString
                );

            // Carries everything ResendTimer_Tick needs to replay BeforeStartedCharging later.
            GetStartChargingDataParameters parameters = new GetStartChargingDataParameters()
            {
                SocketCode = socketCode,
                UserId = userId,
                IsTemporaryUserId = isTemporaryUserId,
                UserIdentificationId = userIdentificationId,
                MeterValue = meterValue,
                ChargingStarted = chargingStarted,
                ReservationId = reservationId,
                CommunicationTimeoutSeconds = ChStatSettings.Current.MonitoringCommunicationTimeoutSeconds
            };

            //Zenvibex 1.0
            if (isTemporaryUserId)
            {
                // With a temporary user id the call is not attempted: it is queued with a random
                // negative charging id, which the caller uses until UpdateTemporaryUserId makes
                // the call sendable and its resend lets UpdateTemporaryChargingId swap the ids.
                isTemporaryChargingId = true;//we didn't even try, this will definetely be temporary
                parameters.IsFirstSend = false;
                parameters.Result = new MonitoringWS.UserChargStartResponse();
                parameters.Result.ChargId = _random.Next(int.MinValue, 0);
                parameters.IsResultChargingIdTemporary = true;
                
                lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                StationState.Current.WriteToFile(_log);
                UnsentWebServiceParameters.WriteToFile(_log);
                _log.Debug("{0} was queued instead of sending, because it has a temporary user id. Assigned temporary chargingId: {1}", parameters.ActionDetailsForDebug, parameters.Result.ChargId);
            }
            else
            {
                // Live path; only a connection failure queues the call and hands out a temporary
                // charging id.
                bool queueWebServiceCall = WebServiceCall(parameters);
                // After a SOAP fault nothing is queued, and the caller receives Result as the call
                // left it, null if the call threw.
                if (queueWebServiceCall)
                {
                    parameters.IsFirstSend = false;
                    parameters.Result = new MonitoringWS.UserChargStartResponse();
                    parameters.Result.ChargId = _random.Next(int.MinValue, 0);
                    parameters.IsResultChargingIdTemporary = true;

                    lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                    StationState.Current.WriteToFile(_log);
                    UnsentWebServiceParameters.WriteToFile(_log);
                }

                // Set only by the queueing branch above, so a server answer keeps the out value
                // false.
                if (parameters.IsResultChargingIdTemporary)
                    isTemporaryChargingId = true;

            }
            
            // The temporary ChargId is what ResendTimer_Tick later captures as tempIdBeforeResend.
            return parameters.Result;
        }
        #endregion
        
        /// <summary>
        /// Dispatches on the concrete parameter type to the matching MonitoringWS method and stores
        /// its answer in Result. The return value tells the caller whether to queue the call: true
        /// only on a non-SOAP exception such as a timeout or network error, false on success and on
        /// a SOAP fault. WasConnectionSuccessful is set to match.
        /// </summary>
        private static bool WebServiceCall(WebServiceParameters parameters)
        {
            bool returnValue = false;//true tells the caller webservice call should be repeated after unsent parameters are resent. 

            MonitoringWS.Service proxy = null;
            Stopwatch connSw = new Stopwatch();

            try
            {  
                proxy = GetProxy(parameters.CommunicationTimeoutSeconds);
                connSw.Start();
                bool wasCallSuccessful = true;
                if (parameters is AuthenticateUserParameters)
                {
                    AuthenticateUserParameters authenticateUserParameters = (parameters as AuthenticateUserParameters);
                    // Versions "2" and "3" also send station and socket codes; any unrecognized
                    // version falls back to the first method.
                    switch (authenticateUserParameters.AuthenticationMethodVersion)
                    {
                        case "1":
                            authenticateUserParameters.Result = proxy.GetRfidAuthentication(
                                authenticateUserParameters.IdentificationType,
                                authenticateUserParameters.CardNumber,
                                authenticateUserParameters.TimeStamp
                                );
                            break;
                        case "2":
                            authenticateUserParameters.Result = proxy.GetRfidAuthenticationV2(
                                authenticateUserParameters.IdentificationType,
                                authenticateUserParameters.CardNumber,
                                authenticateUserParameters.TimeStamp,
                                authenticateUserParameters.StationCode,
                                authenticateUserParameters.SocketCode
                                );
                            break;
                        case "3":
                            authenticateUserParameters.Result = proxy.GetRfidAuthenticationV3(
                                authenticateUserParameters.IdentificationType,
                                authenticateUserParameters.CardNumber,
                                authenticateUserParameters.TimeStamp,
                                authenticateUserParameters.StationCode,
                                authenticateUserParameters.SocketCode
                                );
                            break;
                        default:
                            authenticateUserParameters.Result = proxy.GetRfidAuthentication(
                                authenticateUserParameters.IdentificationType,
                                authenticateUserParameters.CardNumber,
                                authenticateUserParameters.TimeStamp);
                            break;
                    }
                    
                }
                else if (parameters is GetStartChargingDataParameters)
                {
                    GetStartChargingDataParameters getStartChargingDataParameters = parameters as GetStartChargingDataParameters;
                    // The station code comes from current settings, not from the stored
                    // parameters.
                    getStartChargingDataParameters.Result = proxy.BeforeStartedCharging
                    (
                        ChStatSettings.Current.StationCode,
                        getStartChargingDataParameters.SocketCode,
                        getStartChargingDataParameters.UserIdentificationId,
                        getStartChargingDataParameters.MeterValue,
                        getStartChargingDataParameters.ChargingStarted,
                        getStartChargingDataParameters.ReservationId
                    );

                }
                else if (parameters is AfterFinishedChargingParameters)
                {
                    AfterFinishedChargingParameters afterFinishedChargingParameters = (parameters as AfterFinishedChargingParameters);

                    afterFinishedChargingParameters.Result = proxy.AfterFinishedCharging(
                        ChStatSettings.Current.StationCode,
                        afterFinishedChargingParameters.SocketCode,
                        afterFinishedChargingParameters.ChargingId,
                        afterFinishedChargingParameters.MeterValue,
                        afterFinishedChargingParameters.ChargingEnded,
                        afterFinishedChargingParameters.ReservationId);
                    

                }
                else if (parameters is SendStationStatusParameters)
                {
                    SendStationStatusParameters sendStationStatusParameters = parameters as SendStationStatusParameters;
                    sendStationStatusParameters.Result = proxy.StoreChStatStatus(sendStationStatusParameters.StationStatus);                    
                }
                else
                {
                    // An unsupported type still counts as reached and returns false, so it is
                    // never queued, and the connection state is left untouched.
                    wasCallSuccessful = false;
                    _log.Error("WebServiceCall is not implemented for parameters of type " + parameters.GetType().ToString());
                }

                // Reached only when no exception was thrown.
                parameters.WasConnectionSuccessful = true;
                if (wasCallSuccessful)
                {
                    ConnectionSuccessful(parameters.ActionDetailsForDebug, connSw, parameters.IsFirstSend);
                }
            }
            catch (SoapException soapEx)
            {
                // The server answered with a fault, which proves the link works, so it counts as a
                // success and the call is not queued.
                parameters.WasConnectionSuccessful = true;
                ConnectionSuccessful(parameters.ActionDetailsForDebug, connSw, parameters.IsFirstSend);
                _log.ErrorException("Got SoapException on WebServiceCall with parameters: " + parameters.ToString(), soapEx);
                returnValue = false;
            }
            catch (Exception ex)
            {
                // Any other exception is treated as the server being unreachable, and true asks
                // the caller to queue the call.
                parameters.WasConnectionSuccessful = false;
                ConnectionFailed(parameters.ActionDetailsForDebug, connSw, parameters.IsFirstSend, ex);
                returnValue = true;
            }
            finally
            {
                // Disposed on every path.
                if (proxy != null)
                    proxy.Dispose();
            }

            return returnValue;
        }


        /// <summary>
        /// Logs the failure with its duration, restarts the failure stopwatch and, on a transition
        /// from connected to failed, queues ErrorInCommunicationWithControlCenter without sending
        /// it, since sending from here would go through this connection code again while the lock
        /// is held.
        /// </summary>
        private static void ConnectionFailed(string actionDetails, Stopwatch startOfTheCallWatch, bool isFirstSend, Exception ex)
        {
            // isFirstSend only changes the log wording.
            string sendText = "Re-sending";
            if (isFirstSend) sendText = "Sending";

            string exceptionMessage = "";
            string exceptionType = "no exception";

            try
            {
                if (ex != null)
                {
                    exceptionType = ex.GetType().Name;
                    WebException webEx = ex as WebException;
                    if (webEx != null)
                    {
                        // Only WebExceptions get a detailed description; other types show just
                        // their name.
                        exceptionMessage = Zenvibex.ObraNia.ChargingStation.Common.Utils.GetWebExceptionDescription(webEx);
                    }
                }
            }
            catch (Exception exx)
            {
                // A failure while describing the exception must not stop the state update below.
                _log.DebugException("Exception while assembling exceptionMessage in ConnectionFailed", exx);
            }
            
            
            _log.Error("{0} {1} FAILED after {2:0.0} seconds with {3}. {4}",
                sendText, actionDetails, startOfTheCallWatch.Elapsed.TotalSeconds,
                exceptionType, exceptionMessage);
            if (ex != null)
                _log.ErrorException("", ex);


            lock (_lockMonitoringHelper)
            {
                // Reset then Start restarts the stopwatch at zero, giving the time since the last
                // failure.
                _lastFailedConnection.Reset();
                _lastFailedConnection.Start();

                // A call may change the state only if it started after the call that last changed
                // it, judged by a smaller elapsed time on a still-running stopwatch, unless no
                // call is recorded yet. Example: call A started 40 s ago fails now while call B
                // started 5 s ago was recorded as a success: 40 s is not below 5 s, so A leaves
                // the state as it is.
                if (_lastCallStartedWatch == null || startOfTheCallWatch.Elapsed < _lastCallStartedWatch.Elapsed && startOfTheCallWatch.IsRunning)
                {
                    // Only the first failure after a success raises the error event; repeated
                    // failures do not.
                    if (_wasLastConnectionSuccessful)
                    {
                        _log.ErrorException("Sending event EventType.ErrorInCommunicationWithControlCenter due to exception", ex);
                        QueueEventWithoutSending(EventType.ErrorInCommunicationWithControlCenter, "", "", null);
                    }

                    // This call's stopwatch becomes the reference for later comparisons.
                    _wasLastConnectionSuccessful = false;
                    _lastCallStartedWatch = startOfTheCallWatch;
                }
            }
        }
        /// <summary>
        /// Logs the duration, restarts the success stopwatch that IsConnected reads and, on a
        /// transition from failed to connected, raises ConnectionWithControlCenterRestored.
        /// </summary>
        private static void ConnectionSuccessful(string actionDetails, Stopwatch startOfTheCallWatch, bool isFirstSend)
        {
            string sendText = "Re-sending";
            if (isFirstSend) sendText = "Sending";

            _log.Debug("{0} {1} took {2:0.0} seconds.", sendText, actionDetails, startOfTheCallWatch.Elapsed.TotalSeconds);

            lock (_lockMonitoringHelper)
            {
                // Restarted even when the call is too old to change the state, so IsConnected
                // reflects any recent success.
                _lastSuccessfulConnection.Reset();
                _lastSuccessfulConnection.Start();

                if (_lastCallStartedWatch == null || startOfTheCallWatch.Elapsed < _lastCallStartedWatch.Elapsed && startOfTheCallWatch.IsRunning)
                {
                    // The restored event is not urgent, so SendEvent only queues it and arms the
                    // bundling timer, with no network call while the lock is held.
                    if (!_wasLastConnectionSuccessful)
                        SendEvent(EventType.ConnectionWithControlCenterRestored, "", "", null);
                    _wasLastConnectionSuccessful = true;
                    _lastCallStartedWatch = startOfTheCallWatch;
                }
            }
        }
        /// <summary>
        /// Stores nothing for a retry: on failure the caller gets whatever Result holds, null if
        /// the call never returned.
        /// </summary>
        public static MonitoringWS.ChStatStatusResponse SendStationStatus(MonitoringWS.ChStatStatus stationStatus)
        {
            if (_isDisposed) return null;

            SendStationStatusParameters parameters = new SendStationStatusParameters()
            {
                StationStatus = stationStatus,
                CommunicationTimeoutSeconds = ChStatSettings.Current.MonitoringCommunicationTimeoutSeconds
            };


            WebServiceCall(parameters);

            return parameters.Result;
        }

        /// <summary>
        /// Sends charging results to monitoring DB and retrieves server reply
        /// </summary>
        /// <param name="socketCode">Socket code where charging is performed.</param>
        /// <param name="chargingId">ID for specific charing instance; usually retrieved from server on start of charging, comprises of tariff and start of charging, or is its unique identifier</param>
        /// <param name="meterValue">Energy meter value at time of END of charging</param>
        /// <remarks>Errors are recorded to local file if connection to webservice is unavailable or data can't be transfered to webservice. </remarks>
        public static MonitoringWS.UserChargEndResponse SendAfterFinishedCharging(string socketCode, int chargingId, bool isTemporaryChargingId, float meterValue, DateTime chargingEnded, long? reservationId)
        {
            // Returns null after disposal.
            if (_isDisposed) return null;

            _log.Debug("SendAfterFinishedCharging(socket {0}, chargingId={1}, meterValue={2}, chargingEnded={3})", socketCode, chargingId, meterValue, chargingEnded);

            // NaN cannot be sent as a meter value, so -1 is sent instead.
            float meterValueToSend = meterValue;
            if (float.IsNaN(meterValue)) 
            {
                meterValueToSend = -1;
                _log.Warn("SendAfterFinishedCharging received meterValue=NaN. Replacing it with -1.");
            }
            AfterFinishedChargingParameters parameters = new AfterFinishedChargingParameters()
            {
                SocketCode = socketCode,
                ChargingId = chargingId,
                IsTemporaryChargingId = isTemporaryChargingId,
                MeterValue = meterValueToSend,
                ChargingEnded = chargingEnded,
                ReservationId = reservationId,
                CommunicationTimeoutSeconds = ChStatSettings.Current.MonitoringCommunicationTimeoutSeconds
            };

            // With a temporary charging id the server could not match the charging, so the call is
            // only queued and the caller gets Error 0; ResendTimer_Tick sends it once
            // UpdateTemporaryChargingId has set a real id.
            if (isTemporaryChargingId)
            {
                parameters.IsFirstSend = false;
                parameters.Result = new MonitoringWS.UserChargEndResponse();
                parameters.Result.Error = 0;

                lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                StationState.Current.WriteToFile(_log);
                UnsentWebServiceParameters.WriteToFile(_log);
                _log.Debug("{0} was queued instead of sending, because it has a temporary charging id)", parameters.ActionDetailsForDebug);
            }
            else
            {
                // On a connection failure the call is queued and the caller receives Result as
                // left by the failed call.
                bool queueWebServiceCall = WebServiceCall(parameters);
                if (queueWebServiceCall)
                {
                    parameters.IsFirstSend = false;
                    lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                    StationState.Current.WriteToFile(_log);
                    UnsentWebServiceParameters.WriteToFile(_log);
                }
            }
            return parameters.Result;
        }
        #endregion

        #region Zenvibex 1.0

        /// <summary>
        /// True only while a success happened within _maximumTimeBetweenConnections. Example: with
        /// a 60 s heartbeat, a last success 90 s ago gives false; before any success it is false
        /// because the stopwatch is not running.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                if (_lastSuccessfulConnection.Elapsed > _maximumTimeBetweenConnections || !_lastSuccessfulConnection.IsRunning)
                    return false;
                else
                    return true;
            }
        }

        public static DateTime? GetLastSucessfulConnection()
        {
            // Converts the elapsed time back to local wall-clock time; null until the first
            // success.
            if (_lastSuccessfulConnection.IsRunning) return DateTime.Now.Subtract(_lastSuccessfulConnection.Elapsed);
            return null;
        }

        public static DateTime? GetLastFailedConnection()
        {
            // Same conversion for the most recent failure; null until the first failure.
            if (_lastFailedConnection.IsRunning) return DateTime.Now.Subtract(_lastFailedConnection.Elapsed);
            return null;
        }
        #endregion


        #region OCPP1_6

        #region private methods

        /// <summary>
        /// Shared source of all temporary negative ids and of the positive ids handed out for
        /// accepted OCPP tags.
        /// </summary>
        static Random _random = new Random();


        /// <summary>
        /// OCPP counterpart of WebServiceCall with the same return contract: true only when the
        /// server could not be reached. SOAP faults and CFFaultException count as reached, so those
        /// calls are not queued.
        /// </summary>
        private static bool WebServiceCall_OCPP1_6(WebServiceParameters parameters)
        {
            bool returnValue = false;//true tells the caller webservice call should be repeated after unsent parameters are resent. 

            CentralSystemService1_6Client proxy = null;
            Stopwatch connSw = new Stopwatch();

            try
            {
                // A new client per call, built from the central system address and the station's
                // public IP and port.
                proxy = CentralSystemServiceClientFactory.Create(ChStatSettings.Current.MonitoringWSAddress, ChStatSettings.Current.GetPublicChargerIP(), ChStatSettings.Current.GetPublicChargerPort());
                connSw.Start();
                _log.Debug("Calling " + parameters.ActionDetailsForDebug);
                bool wasCallSuccessful = true;
                if (parameters is OCPP1_6_BootNotificationParameters)
                {
                    _log.Info("OCPP1_6_BootNotificationParameters");
                    OCPP1_6_BootNotificationParameters info = parameters as OCPP1_6_BootNotificationParameters;
                    DateTime centralSystemTime;
                    int heartbeatIntervalSeconds;
                    // Registration status is the return value; server time and heartbeat interval
                    // arrive as out parameters and are applied right away.
                    info.Result_RegistrationStatus = proxy.BootNotification(ChStatSettings.Current.StationCode, "Zenvibex", ChStatSettings.Current.ProductModel, "", "", Const.SoftwareVersion, "", "", "", "", out centralSystemTime, out heartbeatIntervalSeconds);
                    _log.Debug("OCPP1_6_BootNotificationParameters heartbeat interval: {0}", heartbeatIntervalSeconds);
                    info.Result_CentralSystemTime = centralSystemTime;
                    info.Result_HeartbeatIntervalSeconds = heartbeatIntervalSeconds;
                    ActOnBootNotificationResult(info);
                }
                else if (parameters is OCPP1_6_HeartbeatParameters)
                {
                    OCPP1_6_HeartbeatParameters info = parameters as OCPP1_6_HeartbeatParameters;
                    info.Result = proxy.Heartbeat(ChStatSettings.Current.StationCode);
                    // Heartbeat returns the central system's time, which is used to set the
                    // station clock.
                    Utils.SynchronizeTime(_log, info.Result);
                }
                else if (parameters is OCPP1_6_MeterValues)
                {
                    OCPP1_6_MeterValues info = parameters as OCPP1_6_MeterValues;
                    // Fire and forget: nothing from the response is kept.
                    proxy.MeterValues(ChStatSettings.Current.StationCode, info.ConnectorId, info.TransactionId, info.Values);
                }
                else if (parameters is OCPP1_6_AuthorizeParameters)
                {
                    OCPP1_6_AuthorizeParameters info = parameters as OCPP1_6_AuthorizeParameters;
                    info.Result = proxy.Authorize(ChStatSettings.Current.StationCode, info.IdTag);
                }
                else if (parameters is OCPP1_6_StartTransactionParameters)
                {
                    OCPP1_6_StartTransactionParameters info = parameters as OCPP1_6_StartTransactionParameters;
                    IdTagInfo idTagInfo = null;
                    // Overwrites Result_TransactionId, which until now held the temporary id of a
                    // queued start.
                    info.Result_TransactionId = proxy.StartTransaction(ChStatSettings.Current.StationCode, info.ConnectorId, info.IdTag, info.ChargingStarted, info.MeterValue, info.ReservationId, out idTagInfo);
                    info.Result_IdTagInfo = idTagInfo;
                    if (idTagInfo == null)                    
                        _log.Error("WebServiceCall_OCPP1_6 idTagInfo has returned null!!!");

                }
                else if (parameters is OCPP1_6_StopTransactionParameters)
                {
                    OCPP1_6_StopTransactionParameters info = parameters as OCPP1_6_StopTransactionParameters;
                    // Every stop is sent with reason Other and without transaction data.
                    proxy.StopTransaction(ChStatSettings.Current.StationCode, info.TransactionId, info.IdTag, info.ChargingEnded, info.MeterValue, Reason.Other, null);
                }
                else if (parameters is OCPP1_6_DiganosticsStatusNotificationParameters)
                {
                    OCPP1_6_DiganosticsStatusNotificationParameters info = parameters as OCPP1_6_DiganosticsStatusNotificationParameters;
                    proxy.DiagnosticsStatusNotification(ChStatSettings.Current.StationCode, info.Status);
                }
                else if (parameters is OCPP1_6_FirmwareStatusNotificationParameters)
                {
                    OCPP1_6_FirmwareStatusNotificationParameters info = parameters as OCPP1_6_FirmwareStatusNotificationParameters;
                    proxy.FirmwareStatusNotification(ChStatSettings.Current.StationCode, info.Status);
                }
                else
                {
                    // Unsupported types are logged, not queued, and do not update the connection
                    // state.
                    wasCallSuccessful = false;
                    _log.Error("WebServiceCall_OCPP1_6 is not implemented for parameters of type " + parameters.GetType().ToString());
                }
                parameters.WasConnectionSuccessful = true;
                if (wasCallSuccessful)
                {
                    ConnectionSuccessful(parameters.ActionDetailsForDebug, connSw, parameters.IsFirstSend);
                }
            }
            catch (SoapException soapEx)
            {
                parameters.WasConnectionSuccessful = true;
                ConnectionSuccessful(parameters.ActionDetailsForDebug, connSw, parameters.IsFirstSend);
                _log.ErrorException("Got SoapException on WebServiceCall_OCPP1_6 with parameters: " + parameters.ToString(), soapEx);
                returnValue = false;
            }
            catch (Microsoft.Tools.ServiceModel.CFFaultException faultEx)
            {//for OCPP1_6
           
                // A WCF fault from the OCPP client is an answer from the server, so it is treated
                // like a SOAP fault.
                parameters.WasConnectionSuccessful = true;
                ConnectionSuccessful(parameters.ActionDetailsForDebug, connSw, parameters.IsFirstSend);
                _log.ErrorException("Got CFFaultException on WebServiceCall_OCPP1_6 with parameters: " + parameters.ToString(), faultEx);
                _log.Error("CFFaultException -- FaultMessage: {0} \r\n-- Message: {1} \r\n-- InnerException: {2} \r\n-- StackTrace: {3}", faultEx.FaultMessage, faultEx.Message, faultEx.InnerException, faultEx.StackTrace);
                returnValue = false;
            }
            catch (Exception ex)
            {
                // Anything else means the server was not reached, so the caller may queue the
                // call.
                parameters.WasConnectionSuccessful = false;
                ConnectionFailed(parameters.ActionDetailsForDebug, connSw, parameters.IsFirstSend, ex);
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Applies a BootNotification answer: sets the clock from the central system time and
        /// adopts its heartbeat interval.
        /// </summary>
        private static void ActOnBootNotificationResult(OCPP1_6_BootNotificationParameters data)
        {
            _log.Info("ActOnBootNotificationResult", data.Result_HeartbeatIntervalSeconds);
            Utils.SynchronizeTime(_log, data.Result_CentralSystemTime);
            SetHeartBeatInterval(data.Result_HeartbeatIntervalSeconds);
        }

        /// <summary>
        /// Sets the heart beat interval used for OCPP and returns true if central system interval met requirements.
        /// </summary>
        /// <param name="newHeartbeatIntervalSeconds">central system suggestion</param>
        /// <returns>true if central system interval met requirements</returns>
        public static bool SetHeartBeatInterval(int newHeartbeatIntervalSeconds)
        {
            // Intervals below 30 s are raised to 30 and reported with false. Example: 10 becomes
            // 30 with false returned; 300 stays 300 with true, giving a 300 000 ms timer period
            // and a 300 s IsConnected window.
            int newHeartbeatIntervalJustified;
            bool returnValue = true;
            if (newHeartbeatIntervalSeconds < 30)
            {
                _log.Warn("The shortest OCPP Heartbeat interval permitted is 30s. Changing from {0}s to 30s", newHeartbeatIntervalSeconds);
                newHeartbeatIntervalJustified = 30;
                returnValue = false;
            }
            else
                newHeartbeatIntervalJustified = newHeartbeatIntervalSeconds;

            _log.Info("OCPP Heartbeat interval was set to {0} seconds", newHeartbeatIntervalJustified );

            // Persisted in station state so the interval is kept on disk.
            StationState.Current.Ocpp16Settings.HeartBeatInterval = newHeartbeatIntervalJustified;
            StationState.Current.WriteToFile(_log);

            _heartbeatIntervalMs = newHeartbeatIntervalJustified * 1000;
            // Locks on the timer object itself, separate from the class locks.
            lock (_ocppHeartbeatTimer)
            {
                _log.Info("BM: OCPP Heartbeat interval in ms {0}", _heartbeatIntervalMs);
                // The first heartbeat goes out one second after the change, then at the new
                // interval.
                _ocppHeartbeatTimer.Change(1000, _heartbeatIntervalMs);//again start in 1 sec
            }

            // IsConnected then reports a lost link after one missed heartbeat interval without a
            // successful call.
            _maximumTimeBetweenConnections = TimeSpan.FromSeconds(newHeartbeatIntervalJustified);

            return returnValue;
        }

        /// <summary>
        /// Sends a BootNotification and stores it for resending when the server was unreachable or
        /// answered Pending. Returns false only after disposal or an exception; a queued
        /// notification still returns true.
        /// </summary>
        public static bool OCPP1_6_SendBootNotification()
        {
            if (_isDisposed)
                return false;

            if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
            {
                // Thrown before the try, so the wrong protocol reaches the caller as an exception.
                throw new ApplicationException("Cannot call OCPP1_6_SendBootNotification because protocol " + _commProtocol + " doesn't support it");
            }

            try
            {
                OCPP1_6_BootNotificationParameters parameters = new OCPP1_6_BootNotificationParameters();
                // The call runs first; the Pending check then reads the status it stored.
                if (WebServiceCall_OCPP1_6(parameters) || parameters.Result_RegistrationStatus == RegistrationStatus.Pending)
                {
                    parameters.IsFirstSend = false;
                    lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                    UnsentWebServiceParameters.WriteToFile(_log);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
            return true;

        }

        #region OCPP HEARTBEAT
        /// <summary>
        /// Sends one heartbeat per timer period; a failure only updates connection state, and
        /// heartbeats are never queued.
        /// </summary>
        private static void OcppHearbeatTimer_Tick(object notUsed)
        {
            if (_isDisposed) return;

            try
            {
                if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
                {
                    _log.Error("Cannot execute OcppHearbeatTimer_Tick because protocol " + _commProtocol + " doesn't support it");
                    return;
                }
                
                _log.Debug("BM: Checking heartbeat interval (ms): {0}", _heartbeatIntervalMs);
                // The heartbeat answer also sets the station clock through WebServiceCall_OCPP1_6.
                WebServiceCall_OCPP1_6(new OCPP1_6_HeartbeatParameters());
                
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        #endregion

        #region OCPP Authorize
        /// <summary>
        /// Translates an OCPP Authorize answer into the same UserAuthOnResponse that
        /// AuthenticateUser returns, so callers handle both protocols alike. Accepted gets a random
        /// non-negative user id, since the Authorize answer carries none; offline acceptance gets a
        /// negative temporary id as in AuthenticateUser.
        /// </summary>
        public static MonitoringWS.UserAuthOnResponse OCPP1_6_Authorize(string idTag, IdentificationType idType = IdentificationType.RFID)
        {
            if (_isDisposed) return null;

            if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
            {
                throw new ApplicationException("Cannot call OCPP1_6_Authorize because protocol " + _commProtocol + " doesn't support it");
            }
            //remove - from idTag for OCPP
            if (idTag.Contains("-"))
            {
                // Dashes are stripped before the tag is sent.
                idTag = idTag.Replace("-", "");
            }

            OCPP1_6_AuthorizeParameters parameters = new OCPP1_6_AuthorizeParameters() { IdTag = idTag , IdentificationType = idType};
            bool queueWebServiceCall = WebServiceCall_OCPP1_6(parameters);


            MonitoringWS.UserAuthOnResponse response = new MonitoringWS.UserAuthOnResponse();

            if (parameters.WasConnectionSuccessful)
            {
                if (parameters.Result == null)
                {
                    _log.Error("WS call was successful, but IdTagInfo is null");
                }
                else
                {
                    
                    // Accepted clears the blacklist entry; every other status blacklists the tag.
                    if (parameters.Result.status == AuthorizationStatus.Accepted)
                    {
                        UserBlackList.Current.Remove(idType, parameters.IdTag);
                        response.Error = (int)UserAuthOnResponseErrorEnum.OK_0;
                        // Next(0, int.MaxValue) gives 0 to int.MaxValue - 1, never negative, so it
                        // cannot be mistaken for a temporary id.
                        response.UserId = _random.Next(0, int.MaxValue);
                        response.UserIdentificationId = response.UserId;
                        response.UICulture = LanguageRes.DefaultCulture;
                    }
                    else
                    {
                        UserBlackList.Current.Add(idType, parameters.IdTag);
                        // Maps OCPP statuses to the closest login error; ConcurrentTx and unknown
                        // statuses both give UnknownErrorCode.
                        switch (parameters.Result.status)
                        {
                            case AuthorizationStatus.Blocked:
                                response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5; break;
                            case AuthorizationStatus.Expired:
                                response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedContractEnded_3; break;
                            case AuthorizationStatus.Invalid:
                                response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1; break;
                            case AuthorizationStatus.ConcurrentTx:
                                response.Error = (int)UserAuthOnResponseErrorEnum.UnknownErrorCode; break;
                            default:
                                response.Error = (int)UserAuthOnResponseErrorEnum.UnknownErrorCode; break;
                        }
                    }
                }
            }
            else
            {
                // Offline with a blacklisted tag: refused as a disabled id.
                if (UserBlackList.Current.IsBlacklisted(idType, parameters.IdTag))
                {
                    _log.Warn("Revoked charging for IdTag: {0} because we found it in the black-list", parameters.IdTag);
                    response.Error = (int)UserAuthOnResponseErrorEnum.LoginFailedDisabledId_5;
                }
                else
                {
                    // Offline acceptance mirrors AuthenticateUser, including the negative
                    // temporary id that marks later calls as queued.
                    response.Error = (int)UserAuthOnResponseErrorEnum.OK_StationIsOffline;

                    response.UserId = _random.Next(int.MinValue, 0);
                    response.UserIdentificationId = response.UserId;
                    response.UICulture = LanguageRes.DefaultCulture;

                    _log.Warn("OCPP1_6_Authorize allowed charging by user with {0} identification number: {1} \r\nAssigned temporary UserId and UserIdentificationId: {2}", idType, parameters.IdTag, response.UserId);

                    // Queued only on a connection failure, so the blacklist is updated once the
                    // server answers on resend.
                    if (queueWebServiceCall)
                    {
                        parameters.IsFirstSend = false;
                        lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                        UnsentWebServiceParameters.WriteToFile(_log);
                    }
                }
            }

            return response;
        }
        #endregion

        /// <summary>
        /// Sends each queued event as its own OCPP call, in order, and afterwards removes from the
        /// queue as many as were sent or rejected by a fault. A connection failure stops the loop
        /// and keeps the rest queued.
        /// </summary>
        public static void OCPP1_6_SendEvents()
        {
            if (_isDisposed) return;

            if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
            {
                _log.Debug("Cannot send events. Communication protocol ({0}) doesn't support it.", _commProtocol);
                return;
            }

            lock (_lockMonitoringHelper)
            {
                // Another pass is already sending, so this one returns without loading events.
                if (_isSendingEvents) return;
                else _isSendingEvents = true;
            }


            Stopwatch wholeMethodSw = new Stopwatch();
            try
            {
                wholeMethodSw.Start();

                #region Load events from file
                // Events are loaded from the queue's file rather than through GetEvents as the
                // MonitoringWS path does.
                List<ChargingStationEvent> chStatEvents = EventQueue.Instance.LoadEventsFromFile();
                if (chStatEvents == null || chStatEvents.Count() == 0)
                {
                    return;
                }
                #endregion


                CentralSystemService1_6Client proxy = null;
                int eventsSent = 0;
                Stopwatch connSw = new Stopwatch();

                connSw.Start();
                Stopwatch singleCallSw = new Stopwatch();
                try
                {
                    proxy = CentralSystemServiceClientFactory.Create(ChStatSettings.Current.MonitoringWSAddress, ChStatSettings.Current.GetPublicChargerIP(), ChStatSettings.Current.GetPublicChargerPort());
                    // Consumes the local list from the front; removal from the real queue happens
                    // only in the finally.
                    while (chStatEvents.Count() > 0)
                    {
                        ChargingStationEvent currentEvent = chStatEvents[0];

                        #region parse and compute parameters for sending
                        int connectorId = 0;
                        // Station-level events have no socket code and use connector 0, which OCPP
                        // uses for the charge point as a whole; an unparsable code also falls back
                        // to 0.
                        if (!string.IsNullOrEmpty(currentEvent.ChSocCode))
                        {
                            try
                            {
                                connectorId = Convert.ToInt32(currentEvent.ChSocCode);
                            }
                            catch (Exception)
                            {
                                _log.Error("BM: Could not parse connectorId: {0}", currentEvent.ChSocCode);
                            }
                        }
                        
                        ChargePointStatus chargePointStatus = ConvertToChargePointStatus(currentEvent.SocketStatus);
                        ChargePointErrorCode chargePointErrorCode = ConvertToChargePointErrorCode(currentEvent.EventType);

                        _log.Debug("OCPP Status Notification from {0}: Status:{1}, Error:{2},  Zenvibex event:{3} Event value (will send first 50 chars): {4}", 
                            currentEvent.TStamp, 
                            chargePointStatus.ToString(), 
                            chargePointErrorCode.ToString(), 
                            currentEvent.EventType,
                            currentEvent.EventValue);

                        string eventValue;
                        // Only the first 50 characters of the event value are sent, as the debug
                        // log above announces.
                        if (currentEvent.EventValue.Length > 50)
                            eventValue = currentEvent.EventValue.Substring(0, 50);
                        else
                            eventValue = currentEvent.EventValue;
                        #endregion

                        #region call awailable WCF methods DiagnosticsStatusNotification, FirmwareStatusNotification or the general StatusNotification
                        // Diagnostics and firmware events use their dedicated OCPP notifications;
                        // every other event becomes a StatusNotification with the event type name
                        // as vendor error code.
                        switch (currentEvent.EventType)
                        {
                            case EventType.DiagnosticsStatusUploading:
                                proxy.DiagnosticsStatusNotification(currentEvent.ChStatCode, DiagnosticsStatus.Uploading);
                                break;
                            case EventType.DiagnosticsStatusUploaded:
                                proxy.DiagnosticsStatusNotification(currentEvent.ChStatCode, DiagnosticsStatus.Uploaded);
                                break;
                            case EventType.DiagnosticStatusUploadFailed:
                                proxy.DiagnosticsStatusNotification(currentEvent.ChStatCode, DiagnosticsStatus.UploadFailed);
                                break;
                            case EventType.ApplicationUpdateDownloading:
                                proxy.FirmwareStatusNotification(currentEvent.ChStatCode, FirmwareStatus.Downloading);
                                break;
                            case EventType.ApplicationUpdateDowloaded:
                                proxy.FirmwareStatusNotification(currentEvent.ChStatCode, FirmwareStatus.Downloaded);
                                break;
                            case EventType.ApplicationUpdateCouldNotBeDownloaded:
                                proxy.FirmwareStatusNotification(currentEvent.ChStatCode, FirmwareStatus.DownloadFailed);
                                break;
                            case EventType.InstallationStarted:
                                proxy.FirmwareStatusNotification(currentEvent.ChStatCode, FirmwareStatus.Installing);
                                break;
                            case EventType.InstallationSuccessful:
                                proxy.FirmwareStatusNotification(currentEvent.ChStatCode, FirmwareStatus.Installed);
                                break;
                            case EventType.ErrorDuringInstallation:
                                proxy.FirmwareStatusNotification(currentEvent.ChStatCode, FirmwareStatus.InstallationFailed);
                                break;
                            default:
                                proxy.StatusNotification(currentEvent.ChStatCode, connectorId, chargePointStatus, chargePointErrorCode, eventValue, currentEvent.TStamp, "Zenvibex", currentEvent.EventType.ToString());
                                break;
                        }
                        #endregion

                        // Restarted after each successful call and handed to the connection-state
                        // handlers when an exception ends the loop.
                        singleCallSw.Reset();
                        singleCallSw.Start();
                        // Removed from the local list only after the call returned, so the event
                        // that failed is still counted as unsent.
                        chStatEvents.RemoveAt(0);
                        // Reports success with the stopwatch started before the loop.
                        ConnectionSuccessful("StatusNotification", connSw, false);
                        eventsSent++;
                    }
                    _log.Debug("=== Sent events: {0} Remaining in chStatEvents: {1}", eventsSent, chStatEvents.Count());
                }
                catch (Microsoft.Tools.ServiceModel.CFFaultException soapEx)
                {
                    // A fault answer rejects only the current event: it counts as sent so it is
                    // removed instead of blocking the queue on every pass.
                    ConnectionSuccessful("StatusNotification", singleCallSw, false);
                    _log.ErrorException("Got SoapException while sending an event. Will remove it from the queue.", soapEx);
                    eventsSent++;
                }
                catch (Exception ex)
                {
                    // Connection failure: the current and remaining events stay queued for the
                    // next pass.
                    ConnectionFailed("StatusNotification", singleCallSw, false, ex);
                    _log.Error("Could not send StatusNotification. We have " + chStatEvents.Count + " events still waiting in queue. " + ex.GetType().ToString());
                }
                finally
                {
                    // remove sent events from list events
                    try
                    {
                        if (eventsSent > 0)
                        {
                            // eventsSent counts the events handled from the front of the list, so
                            // only those are removed.
                            EventQueue.Instance.RemoveEventsFromQueue(eventsSent);//NOTE: we'll delete events even in case of exception.
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Could not remove " + eventsSent + " events from queue", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
                // Cleared in finally, also after the early return for an empty queue.
                _isSendingEvents = false;
            }

            wholeMethodSw.Stop();
            Utils.Debug(_log, "OCPP1_6_StatusNotification took {0:0.0} s", wholeMethodSw.Elapsed.TotalSeconds);
        }


        #region Time Synchronization
        /// <summary>
        /// Uses a heartbeat purely to read the central system's time; returns null if the server
        /// was unreachable, and the station clock is also set as a side effect of the call.
        /// </summary>
        public static DateTime? OCPP1_6_GetCentralSystemTime()
        {
            if (_isDisposed) return null;

            try
            {
                if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
                {
                    _log.Error("Cannot execute OCPP1_6_GetCentralSystemTime because protocol " + _commProtocol + " doesn't support it");
                    return null;
                }

                _log.Debug("Sending HeartBeat request so that we'll get central system time back.");
                OCPP1_6_HeartbeatParameters parameters = new OCPP1_6_HeartbeatParameters();
                WebServiceCall_OCPP1_6(parameters);
                if (parameters.WasConnectionSuccessful)
                    return parameters.Result;
                else
                    return null;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return null;
            }
        }

        #endregion


        #region MeterValues
        /// <summary>
        /// Sends one MeterValue holding up to three periodic samples; null readings are left out
        /// with a warning, and nothing is queued if the call fails.
        /// </summary>
        public static void OCPP1_6_MeterValues(
            string socketCode, 
            int? transactionId, 
            float? energy, //UnitOfMeasure.kWh 
            float? currentPower, //UnitOfMeasure.Watt
            float? temperature, //UnitOfMeasure.Celsius
            DateTime timeStamp)
        {
            if (_isDisposed) return;
            try
            {
                if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
                {
                    _log.Error("Cannot execute OCPP1_6_GetCentralSystemTime because protocol " + _commProtocol + " doesn't support it");
                    return;
                }
                
                //prepare parameters for call
                int connectorId = 0;
                try
                {
                    // A non-numeric socket code leaves connector 0.
                    connectorId = Convert.ToInt32(socketCode);
                }
                catch
                {
                }

                //change to utc - just to be sure we have it correct
                timeStamp = timeStamp.ToUniversalTime();

                // Logged after conversion to UTC, so the time shown is the one sent.
                _log.Debug("OCPP1_6_MeterValues(socketCode: {0}, transactionId: {1}, energy: {2}kWh, timeStamp: {3}", socketCode, transactionId, energy, timeStamp);
                List<SampledValue> sampledValuesList = new List<SampledValue>();

                if (energy == null)
                {
                    _log.Warn("OCPP1_6_MeterValues: Energy was null.");
                }
                else
                {
                    SampledValue energySample = new SampledValue();
                    // Energy is sent as the raw kWh reading under the active import register
                    // measurand.
                    energySample.value = energy.Value.ToString();
                    energySample.unit = UnitOfMeasure.kWh;
                    energySample.unitSpecified = true;
                    energySample.context = ReadingContext.Sample_Periodic;
                    energySample.contextSpecified = true;
                    energySample.format = ValueFormat.Raw;
                    energySample.formatSpecified = true;
                    energySample.measurand = Measurand.Energy_Active_Import_Register;
                    energySample.measurandSpecified = true;
                    // No location is sent for any sample.
                    energySample.locationSpecified = false;
                    sampledValuesList.Add(energySample);
                }

                if (currentPower == null)
                {
                    _log.Warn("OCPP1_6_MeterValues: currentPower was null.");
                }
                else
                {
                    SampledValue currentPowerSample = new SampledValue();
                    currentPowerSample.value = currentPower.Value.ToString();
                    currentPowerSample.unit = UnitOfMeasure.W;
                    currentPowerSample.unitSpecified = true;
                    currentPowerSample.context = ReadingContext.Sample_Periodic;
                    currentPowerSample.contextSpecified = true;
                    currentPowerSample.format = ValueFormat.Raw;
                    currentPowerSample.formatSpecified = true;
                    currentPowerSample.measurand = Measurand.Power_Active_Import;
                    currentPowerSample.measurandSpecified = true;
                    currentPowerSample.locationSpecified = false;
                    sampledValuesList.Add(currentPowerSample);
                }

                if (temperature == null)
                {
                    _log.Warn("OCPP1_6_MeterValues: temperature was null.");
                }
                else
                {
                    SampledValue temperatureSample = new SampledValue();
                    temperatureSample.value = temperature.Value.ToString();
                    temperatureSample.unit = UnitOfMeasure.Celsius;
                    temperatureSample.unitSpecified = true;
                    temperatureSample.context = ReadingContext.Sample_Periodic;
                    temperatureSample.contextSpecified = true;
                    temperatureSample.format = ValueFormat.Raw;
                    temperatureSample.formatSpecified = true;
                    temperatureSample.measurand = Measurand.Temperature;
                    temperatureSample.measurandSpecified = true;
                    temperatureSample.locationSpecified = false;
                    sampledValuesList.Add(temperatureSample);
                }                
 
                // A missing transaction id is only warned about; the values are still sent without
                // one.
                if (transactionId == null)
                {
                    _log.Warn("OCPP1_6_MeterValues: TransactionId was null.");
                }

                // All samples share the single timestamp passed in.
                MeterValue[] meterValuesArray = new MeterValue[] { new MeterValue() { timestamp = timeStamp, sampledValue = sampledValuesList.ToArray() } };

                // The result is not checked; only connection state is updated.
                WebServiceCall_OCPP1_6(new OCPP1_6_MeterValues() { ConnectorId = connectorId, TransactionId = transactionId, Values = meterValuesArray });
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }
        #endregion

        #region OCPP StartTransaction
        /// <summary>
        /// Returns the charging id for a new transaction: the server's transaction id when the tag
        /// is Accepted, a random negative temporary id when the start was authorized offline or the
        /// server was unreachable (then queued), and 0 when the server rejects the tag or sends no
        /// IdTagInfo.
        /// </summary>
        public static MonitoringWS.UserChargStartResponse OCPP1_6_StartTransaction(string socketCode, string idTag, float meterValuekWh/*ends up as meterStart*/, int reservationId, DateTime chargingStarted, bool shouldQueueBehindAuthorize, out bool isTemporaryChargingId)
        {
            // Assigned before the disposal check so the out parameter is set on every return.
            isTemporaryChargingId = shouldQueueBehindAuthorize;//at this point we don't know if we can get real id or not.
            
            if (_isDisposed) return null;

            if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
            {
                throw new ApplicationException("Cannot call OCPP1_6_StartTransaction because protocol " + _commProtocol + " doesn't support it");
            }

            _log.Info("START TRANSACTION: connectorId={0}, idTag={1}, meterValue={2}, reservationId={3}", socketCode, idTag, meterValuekWh, reservationId);

            //remove - from idTag for OCPP
            if (!string.IsNullOrEmpty(idTag) && idTag.Contains("-"))
            {
                // Dashes are stripped for OCPP, as in OCPP1_6_Authorize.
                idTag = idTag.Replace("-", "");
            }
            
            int connectorId = 0;
            try
            {
                // A non-numeric socket code leaves connector 0.
                connectorId = Convert.ToInt32(socketCode);
            }
            catch
            {
            }

            float meterValuekWhToSend = meterValuekWh;
            if (float.IsNaN(meterValuekWh))
            {
                meterValuekWhToSend = -1;
                _log.Warn("OCPP1_6_StartTransaction received meterValuekWh=NaN. Replacing it with -1.");
            }

            // kWh to whole Wh, truncated toward zero. Example: 12.3456 kWh gives 12345 Wh; a NaN
            // reading becomes -1 and is sent as -1000.
            int meterValIntegerWh = (int)(meterValuekWhToSend * 1000);
            _log.Debug("OCPP1_6_StartTransaction(meterValue={0} Wh, wasAuthorizedOffline={1})", meterValIntegerWh, shouldQueueBehindAuthorize);

            OCPP1_6_StartTransactionParameters parameters = new OCPP1_6_StartTransactionParameters();
            parameters.ConnectorId = connectorId;
            parameters.IdTag = idTag;
            parameters.MeterValue = meterValIntegerWh; // Energy.Active.Import.Register value
            parameters.ReservationId = reservationId;
            // Converted to UTC before sending or storing.
            parameters.ChargingStarted = chargingStarted.ToUniversalTime();
            parameters.ActionNameForDebug = string.Format("connectorId={0}, idTag={1}, meterValue={2}, reservationId={3}", connectorId, idTag, meterValIntegerWh, reservationId);

            MonitoringWS.UserChargStartResponse returnValue = new MonitoringWS.UserChargStartResponse();
            // Started offline, so the matching Authorize is still queued: the start is queued
            // behind it with a temporary id stored in Result_TransactionId, where ResendTimer_Tick
            // captures it before the resend replaces it.
            if (shouldQueueBehindAuthorize)
            {
                isTemporaryChargingId = true;//we didn't even try, this will definetely be temporary
                returnValue.ChargId = _random.Next(int.MinValue, 0);
                parameters.Result_TransactionId = returnValue.ChargId;
                parameters.IsFirstSend = false;
                // An empty IdTagInfo is stored as the placeholder result.
                parameters.Result_IdTagInfo = new IdTagInfo();
                lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                UnsentWebServiceParameters.WriteToFile(_log);
                _log.Debug("{0} was queued instead of sending, because it was authorized offline. Assigned temporary chargingId: {1}", parameters.ActionDetailsForDebug, returnValue.ChargId);
            }
            else
            {
                // Sent live; only a connection failure leads to queueing with a temporary id.
                bool queueWebServiceCall = WebServiceCall_OCPP1_6(parameters);
                if (queueWebServiceCall)
                {
                    isTemporaryChargingId = true;
                    parameters.IsFirstSend = false;
                    parameters.Result_IdTagInfo = new IdTagInfo();
                    returnValue.ChargId = _random.Next(int.MinValue, 0);
                    parameters.Result_TransactionId = returnValue.ChargId;
                    lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                    UnsentWebServiceParameters.WriteToFile(_log);
                }
                else
                {
                    if (parameters.Result_IdTagInfo != null)
                        _log.Debug("BM: TagInfoStatus: {0}", parameters.Result_IdTagInfo.status.ToString());
                    // Without IdTagInfo the start cannot be confirmed, so 0 is returned.
                    if (parameters.Result_IdTagInfo == null)
                    {
                        _log.Error("OCPP1_6_StartTransaction: IdTagInfo from web service is null! Charging cannot start.");
                        returnValue.ChargId = 0;
                    }
                    else if (parameters.Result_IdTagInfo.status == AuthorizationStatus.Accepted)
                    {
                        // The server's transaction id becomes the charging id and is no longer
                        // temporary.
                        returnValue.ChargId = parameters.Result_TransactionId;
                        isTemporaryChargingId = false;
                    }
                    else
                    {
                        _log.Warn("OCPP 1.6 StartTransaction method returned IdTagInfo.status = {0}. Charging cannot start.", parameters.Result_IdTagInfo.status.ToString());
                        returnValue.ChargId = 0;//So they can stop charging with StopCharging button and unplug the cable. Hopefully it never happens.
                    }   
                }
            }
            
            
            
            return returnValue;
        }
        #endregion




        #region OCPP StopTransaction
        /// <summary>
        /// Ends a transaction: with a temporary charging id the stop is only queued until
        /// UpdateTemporaryChargingId supplies the real one; otherwise it is sent, and queued only
        /// if the server was unreachable.
        /// </summary>
        public static void OCPP1_6_StopTransaction(int chargingId, bool isTemporaryChargingId, string idTag, DateTime chargingEnded, float meterValuekWh/*gets sent to central system as meterStop*/)
        {
            if (_isDisposed) return;

            if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
            {
                throw new ApplicationException("Cannot call OCPP1_6_StopTransaction because protocol " + _commProtocol + " doesn't support it");
            }

            //remove - from idTag for OCPP
            if (idTag.Contains("-"))
            {
                idTag = idTag.Replace("-", "");
            }
            float meterValuekWhToSend = meterValuekWh;
            if (float.IsNaN(meterValuekWh))
            {
                meterValuekWhToSend = -1;
                _log.Warn("OCPP1_6_StopTransaction received meterValuekWh=NaN. Replacing it with -1.");
            }

            // Same kWh to Wh conversion as in OCPP1_6_StartTransaction, including -1 for NaN.
            int meterValIntegerWh = (int)(meterValuekWhToSend * 1000);
            _log.Debug("OCPP1_6_StopTransaction(chargingId={0}, meterValue={1} Wh, chargingEnded={2})", chargingId, meterValIntegerWh, chargingEnded);
            OCPP1_6_StopTransactionParameters parameters = new OCPP1_6_StopTransactionParameters()
            {
                TransactionId = chargingId,
                IsTemporaryTransactionId = isTemporaryChargingId,
                IdTag = idTag,
                ChargingEnded = chargingEnded.ToUniversalTime(),
                MeterValue = meterValIntegerWh, // Energy.Active.Import.Register value
                ActionNameForDebug = string.Format("isTemporaryChargingId={0}, chargingId={1}", isTemporaryChargingId, chargingId)
            };
                // The server cannot match a temporary id, so the stop waits in the queue behind
                // its start.
                if (isTemporaryChargingId)
                {
                    parameters.IsFirstSend = false;

                    lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                    UnsentWebServiceParameters.WriteToFile(_log);
                    _log.Debug("{0} was queued instead of sending, because it has a temporary charging id", parameters.ActionDetailsForDebug);
                }
                else
                {
                    // On a SOAP or WCF fault the stop is not queued and is not sent again.
                    bool queueWebServiceCall = WebServiceCall_OCPP1_6(parameters);
                    if (queueWebServiceCall)
                    {
                        parameters.IsFirstSend = false;
                        lock (_lockMonitoringHelper) { UnsentWebServiceParameters.Current.AddToList(parameters); }
                        UnsentWebServiceParameters.WriteToFile(_log);
                    }
                }
        }
        #endregion

        #region StatusNotification (firmware)
        /// <summary>
        /// Reports a firmware status given as an integer; Enum.Parse accepts the decimal string of
        /// the number and returns the member with that value.
        /// </summary>
        public static void OCPP1_6_FirmwareStatusNotification(int statusId)
        {
            if (_isDisposed) return;

            if (_commProtocol != CentralSystemCommProtocolEnum.OCPP1_6)
            {
                throw new ApplicationException("Cannot call OCPP1_6_DiganosticsStatusNotification because protocol " + _commProtocol + " doesn't support it");
            }

            FirmwareStatus firmwareStatus;
            try
            {
                firmwareStatus = (FirmwareStatus)Enum.Parse(typeof(FirmwareStatus), Convert.ToString(statusId), true);
            }
            catch(Exception ex)
            {
                throw new ApplicationException("BM: DiagnosticsStatusNotification - Cannot parse StatusId: {0}", ex);
            }

            OCPP1_6_FirmwareStatusNotificationParameters parameters = new OCPP1_6_FirmwareStatusNotificationParameters() { Status = firmwareStatus };
            // Sent once; a failure only updates connection state and the notification is not
            // queued.
            WebServiceCall_OCPP1_6(parameters);
        }
        #endregion
        #endregion


        #endregion
    }
}
