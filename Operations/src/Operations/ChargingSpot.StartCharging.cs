/*
 * Runs the start of a charging session on one socket of a Modbus-controlled charging spot and
 * reacts to current faults reported while charging. StartCharging_Mennekes holds
 * _lockStartCharging and moves the spot from WaitingForCarReady to Charging. It switches the
 * contactor on, checks feedback, reads the cable's current limit, sets the allowed current, takes
 * a start meter value, gets a charging id from the central system, persists the session and starts
 * the periodic timers. Any failed step turns the contactor off and sets ChargingStatus. Most
 * failed steps also clear UserSession, then hand off to the helpers here or to StopCharging. The
 * finally block always publishes the waiting-for-car-ready flag and re-enables socket event
 * handling.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Describes the charging process at a charging station
    /// </summary>
    internal partial class ChargingSpot : IDisposable
    {
        #region Public methods

        void StartCharging_Mennekes()
        {
            // Local result for the finally block. Only the car-ready-loss branch can set it to
            // true, so every other exit clears _isWaitingForCarReady.
            bool isWaitingForCarReady = false;
            // Serializes start attempts, so repeated calls from a flickering CarReady signal run
            // one after another and see the status left by the previous call.
            lock (_lockStartCharging)
            {
                try
                {
                    _log.Debug("StartCharging_Mennekes started");

                    // _emergencyAbort is checked again before and after each slow or hardware
                    // step. These checks only log and return, and the finally block still runs.
                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging_Mennekes aborted.");
                        return;
                    }

                    // Without a session there is no user to bill, so the spot shows a wait screen,
                    // reports the problem and asks the station to restart.
                    if (UserSession == null)
                    {
                        _log.Error("UserSession is null");
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_PleaseWait);
                        MonitoringHelper.SendEvent(EventType.ServiceSupported, Socket.SocketCode, "StartCharging_Mennekes: UserSession was null.", ChargingStatus);
                        Station.Instance.RestartDevice(true, "StartCharging_Mennekes: UserSession was null.", false);
                        return;
                    }

                    if (ChargingStatus == ChargingStatusEnum.Charging)
                    {
                        _log.Warn("StartCharging_Mennekes was called while ChargingStatus is Charging. This is normal if CarReady is switching rapidly on and off while starting charging.");
                        return;
                    }

                    // Only WaitingForCarReady may continue. Error states just show the not-working
                    // screen. Any other status is treated as an invalid state and forced to
                    // HasErrors.
                    switch (ChargingStatus)
                    {
                        case ChargingStatusEnum.HasErrors:
                        case ChargingStatusEnum.CurrentOutOfLimits:
                            LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, Socket.SocketCode);
                            LcdHelper.TurnOnHalfScreenDisplay();
                            return;

                        case ChargingStatusEnum.WaitingForCarReady:
                            //ok, keep going
                            break;

                        default:
                            // The abort flag is rechecked here so that an abort arriving during
                            // the switch is not reported as an invalid state.
                            if (_emergencyAbort)
                            {
                                _log.Warn("StartCharging_Mennekes aborted.");
                                return;
                            }
                            var invalidStatus = ChargingStatus;
                            _log.Error("_status should be WaitingForCarReady, but was: " + invalidStatus);
                            ChargingStatus = ChargingStatusEnum.HasErrors;
                            LcdHelper.TurnOnHalfScreenDisplay();
                            MonitoringHelper.SendEvent(EventType.ServiceSupported, Socket.SocketCode, "StartCharging_Mennekes: charging spot is in invalid state (" + invalidStatus + ").", ChargingStatus);
                            return;
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging_Mennekes aborted.");
                        return;
                    }

                    // Reads the latest feedback state and the id that comes with it in one call
                    // through ref parameters. The id appears only in the debug logs.
                    FeedbackStateEnum feedbackStateWithId = FeedbackStateEnum.AllOff;
                    int id = 0;
                    _socketControllerStates.GetFeedbackStateWithId(ref feedbackStateWithId, ref id);

                    // The cable stays locked while a session needs authentication; otherwise it is
                    // left unlocked.
                    CableLocking cableLock = (_requiresAuthentication) ? CableLocking.Lock : CableLocking.Unlock;
                    // The contactor is switched on only when the feedback state differs from its
                    // default value. TryTurningContactorOn gets 2, the lock choice and a label.
                    if (feedbackStateWithId != default(FeedbackStateEnum))
                    {
                        _log.Debug("#{0} feedbackState change#{1} = {2}, so we'll try to turn contactor on", Socket.SocketCode, id, feedbackStateWithId);
                        TryTurningContactorOn(2, cableLock, "StartCharging");
                    }
                    else
                    {
                        _log.Debug("#{0} feedbackState change#{1} = {2}, so we won't try to turn contactor on", Socket.SocketCode, id, feedbackStateWithId);
                    }

                    //And let's not forget : maybe the car has already become charged during the meantime:
                    _socketControllerStates.GetFeedbackStateWithId(ref feedbackStateWithId, ref id);
                    // The state is read a second time because it may have changed while the
                    // contactor was being switched.
                    _log.Debug("#{0} 2nd reading of feedbackState: feedbackState change#{1} = {2}", Socket.SocketCode, id, feedbackStateWithId);

                    // AllOff after switching means no contactor feedback. Cable and CarReady are
                    // read to tell a lost cable or an unready car apart from a real contactor
                    // failure.
                    if (feedbackStateWithId == FeedbackStateEnum.AllOff)
                    {
                        bool cableInCar = _modbusListener.GetIsCableInCar(_chargingSpotIndex);
                        bool carReady = _modbusListener.GetCarReady(_chargingSpotIndex);

                        if (_emergencyAbort)
                        {
                            _log.Warn("StartCharging_Mennekes aborted.");
                            return;
                        }

                        if (!cableInCar)
                        {
                            HandleCableLossDuringStartCharging();
                            return;
                        }

                        // If the car is not ready, the spot goes back to waiting rather than
                        // failing. The local flag is true only if the helper managed to signal the
                        // car.
                        if (!carReady)
                        {
                            HandleCarReadyLossDuringStartCharging();
                            isWaitingForCarReady = ChargingStatus == ChargingStatusEnum.WaitingForCarReady;
                            return;
                        }

                        //CarReady == 1
                        Contactor.TurnOff(CableLocking.Unlock, "StartCharging_Mennekes: No feedback after turning contactor on. Sending a turn off message just in case.");

                        // Reaching this point means the cable is in and the car is ready but there
                        // is still no feedback, so it counts as a hardware fault.
                        Utils.Debug(_log, "Error in StartCharging_Mennekes: no feedback");
                        ChargingStatus = ChargingStatusEnum.HasErrors;
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, Socket.SocketCode);
                        // This event is only queued; the reporting timer triggered in finally can
                        // deliver it later.
                        MonitoringHelper.QueueEventWithoutSending(EventType.ContactorDidntTurnOn, Socket.SocketCode, "", ChargingStatus);
                        UserSession = null;
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging_Mennekes aborted.");
                        return;
                    }

                    // Charging state is committed before the cable read. Resetting the failure
                    // counters keeps failures from an earlier session from counting against this
                    // one.
                    _wasContactorOnTheLastTime = true;

                    _failedMeterReads = 0;
                    _failedCurrentReads = 0;
                    ChargingStatus = ChargingStatusEnum.Charging;

                    byte[] bytes=null;

                    // Reads a single register holding the cable's maximum current and retries
                    // once. If both reads fail, the start is abandoned with NotCharging so the
                    // user can try again.
                    bool readSuccessfull = _modbus.ReadRegistersSlower(_modbusSlaveNr, _maxCableCurrentRegister, 1, ref bytes);
                    if (!readSuccessfull)
                        readSuccessfull = _modbus.ReadRegistersSlower(_modbusSlaveNr, _maxCableCurrentRegister, 1, ref bytes);
                    if (!readSuccessfull)
                    {
                        Contactor.TurnOff(CableLocking.Unlock, "StartCharging_Mennekes: Could not set current");

                        ChargingStatus = ChargingStatusEnum.NotCharging;
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketErrorTryAgain, Socket.SocketCode);
                        MonitoringHelper.SendEvent(EventType.IEC_ExternProb, Socket.SocketCode, "Modbus ReadRegistersSlower failed.", ChargingStatus);
                        UserSession = null;
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }
                    // Only the first 16-bit value of the reply is used, and it is stored as the
                    // session's MaxCableCurrent.
                    short[] shortArr = Modbus.BytesToShorts(bytes);
                    UserSession.MaxCableCurrent = shortArr[0];

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging_Mennekes aborted.");
                        return;
                    }

                    // The cable is rechecked after each slow step because it can be unplugged at
                    // any time during the start.
                    if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                    {
                        HandleCableLossDuringStartCharging();
                        return;
                    }

                    // GetMaximumAllowedCurrent decides the limit. A service-provider plan being in
                    // effect is only recorded as a queued event.
                    MaximumCurrentSettings maximumCurrentSettings = GetMaximumAllowedCurrent();

                    if (maximumCurrentSettings.PowerManagementType == PowerManagementTypeEnum.ServiceProviderPlan)
                        MonitoringHelper.QueueEventWithoutSending(EventType.DsmPlanInEffectDuringCharging, Socket.SocketCode, "", ChargingStatus);

                    // The current is written only when the limit differs from the last value set
                    // for this session.
                    if (maximumCurrentSettings.MaxCurrent != UserSession.LastSetCurrent)
                    {
                        // If the allowed current is below the spot's minimum, charging cannot
                        // start. For example, MaxCurrent 4 and MinChSpotCurrent 6 give "Max
                        // charging current (4 A) < Min current (6 A). DSM plan is not used" unless
                        // a plan is active.
                        if (maximumCurrentSettings.MaxCurrent < MinChSpotCurrent)
                        {
                            string reason = string.Format("Max charging current ({0} A) < Min current ({1} A). DSM plan ",
                                maximumCurrentSettings.MaxCurrent, MinChSpotCurrent);
                            if (maximumCurrentSettings.PowerManagementType == PowerManagementTypeEnum.ServiceProviderPlan)
                                reason += "is in effect";
                            else
                                reason += "is not used";

                            Contactor.TurnOff(CableLocking.Unlock, reason);
                            ChargingStatus = ChargingStatusEnum.NotCharging; //KIF90: situation is like initially
                            LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_ChargingNotPossiblePowerLimit);
                            MonitoringHelper.SendEvent(EventType.CouldNotStartChargingDueToPowerLimit, Socket.SocketCode, reason, ChargingStatus);
                            UserSession = null;
                            LcdHelper.TurnOnHalfScreenDisplay();
                            return;
                        }

                        // A failed write throws. The outer catch then turns the contactor off,
                        // sets HasErrors and sends the end-of-charging message.
                        bool ok = SetMaxCurrent(maximumCurrentSettings.MaxCurrent, "StartCharging_Mennekes");
                        if (!ok)
                        {
                            throw new ApplicationException("StartCharging_Mennekes: SetMaxCurrent couldn't write to IEC");
                        }
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging_Mennekes aborted.");
                        return;
                    }

                    if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                    {
                        HandleCableLossDuringStartCharging();
                        return;
                    }

                    // Tries the meter up to three times. It stops at the first value that is
                    // neither null nor NaN and sleeps 3 * MS_IN_SEC milliseconds after each failed
                    // try, the third one included.
                    float? meterValue = null;
                    for (int i = 0; i < 3; i++)
                    {
                        if (_emergencyAbort)
                        {
                            _log.Warn("StartCharging_Mennekes aborted.");
                            return;
                        }

                        meterValue = MeterReadingManager.ReadMeterValue(TaskPriority.HighPriority);
                        if (!meterValue.HasValue)
                        {
                            _log.Warn("Socket {0}: meterValue = null", Socket.SocketCode);
                        }
                        else if (float.IsNaN(meterValue.Value))
                        {
                            _log.Warn("Socket {0}: meterValue = NaN", Socket.SocketCode);
                        }
                        else
                        {
                            break;
                        }
                        Thread.Sleep(3 * StationConstants.MS_IN_SEC);
                    }
                    // After three bad readings the spot is marked HasErrors. The contactor
                    // turn-off is retried once if it reports failure.
                    if (!meterValue.HasValue || float.IsNaN(meterValue.Value))
                    {
                        string s = "unassigned";
                        if (!meterValue.HasValue)
                            s = "null";
                        else if (float.IsNaN(meterValue.Value))
                            s = "NaN";
                        Utils.Error(_log, "Socket {0} Error in PrepareForCharging_Mennekes: meterValue was {1}", Socket.SocketCode, s);

                        ChargingStatus = ChargingStatusEnum.HasErrors;
                        bool stopped = Contactor.TurnOff(CableLocking.Unlock, "StartCharging_Mennekes: meterValue was " + s);
                        if (!stopped)
                            stopped = Contactor.TurnOff(CableLocking.Unlock, "StartCharging_Mennekes: meterValue was " + s);
                        ChargingStatus = ChargingStatusEnum.HasErrors;

                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, Socket.SocketCode);
                        MonitoringHelper.SendEvent(EventType.ErrorInCommunicationWithEnergyMeter, Socket.SocketCode, "", ChargingStatus);
                        UserSession = null;
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }

                    // An existing StartMeterValue is kept, and only a missing one is filled from
                    // the fresh reading. _lastMeterValue always starts from StartMeterValue.
                    if (!UserSession.StartMeterValue.HasValue)
                    {
                        _log.Warn("StartCharging_Mennekes: UserSession.StartMeterValue was null. Assigning {0} to it.",
                            meterValue.Value);

                        UserSession.StartMeterValue = meterValue.Value;
                    }
                    _lastMeterValue = UserSession.StartMeterValue.Value;

                    // Restarting the stopwatch sets the time base for the next meter value
                    // comparison.
                    _lastMeterValueWatch.Reset();
                    _lastMeterValueWatch.Start();

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging_Mennekes aborted.");
                        return;
                    }

                    if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                    {
                        HandleCableLossDuringStartCharging();
                        return;
                    }

                    //this method may take some time (network problems), so so we'll remember start charging timestamp before it's called:
                    DateTime timestamp = DateTime.Now;

                    // The reservation id is passed on to the central system and used in the
                    // failure text; it stays null when there is no reservation.
                    long? reservId = null;
                    if (UserSession.Reservation != null)
                        reservId = UserSession.Reservation.ReservId;

                    UserChargStartResponse data = null;
                    // A resumed session reuses its stored ChargingId without contacting the
                    // central system. A null ChargingId throws here and ends in the outer catch.
                    if (UserSession.IsResumed)
                    {
                        data = new UserChargStartResponse();
                        data.ChargId = UserSession.ChargingId.Value;
                    }
                    else
                    {
                        bool isTemporaryChargingId = false;

                        bool isTemporaryUserId = UserSession.IsTemporaryUserId;

                        // The configured protocol decides how the id is requested. Zenvibex1_0
                        // sends user ids, meter value, the saved timestamp and the reservation.
                        // OCPP1_6 sends the card serial, meter value, 0 and the current time. Any
                        // other protocol throws into the outer catch.
                        switch (ChStatSettings.Current.MonitoringCommunicationProtocol)
                        {
                            case CentralSystemCommProtocolEnum.Zenvibex1_0:
                                data = MonitoringHelper.GetStartChargingData(Socket.SocketCode, UserSession.UserIdentificationId, (int)UserSession.UserId, isTemporaryUserId,
                                    meterValue.Value, timestamp, reservId, out isTemporaryChargingId);
                            break;

                            case CentralSystemCommProtocolEnum.OCPP1_6:
                                data = MonitoringHelper.OCPP1_6_StartTransaction(Socket.SocketCode, UserSession.CardSerial, meterValue.Value, 0, DateTime.Now,
                                                                isTemporaryUserId, out isTemporaryChargingId);
                            break;
                        default:
                            throw new ApplicationException("Cannot perform AcquireChargingId. Unsupported communication protocol: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
                        }

                        // Both the id and whether the central system marked it temporary are
                        // stored on the session. A null response leaves the session unchanged and
                        // is handled by the check below.
                        if (data != null)
                        {
                            UserSession.ChargingId = data.ChargId;
                            UserSession.IsTemporaryChargingId = isTemporaryChargingId;

                            _log.Info("Socket {0}: GetStartChargingData with isTemporaryUserId = {1} returned ChargingId = {2} IsTemporaryChargingId = {3}", 
                                Socket.SocketCode, isTemporaryUserId, data.ChargId, isTemporaryChargingId);
                        }
                        else
                        {
                            _log.Warn("Socket {0}: startChargingData is null!", Socket.SocketCode);

                        }
                    }

                    // The cable is read after the network call because that call may take long
                    // enough for the cable to be removed.
                    bool isCableInCar = _modbusListener.GetIsCableInCar(_chargingSpotIndex);

                    // A zero ChargId counts as failure, like a null response. The event is
                    // ChargingEnded if the cable is gone, BeforeStartedCharging_ReturnedNull if there is no
                    // response, and BeforeStartedCharging_ChargingIdWasZero if a response came back with id 0.
                    if ((data == null) || (data.ChargId == 0) || !isCableInCar)
                    {
                        EventType eventType = EventType.BeforeStartedCharging_ReturnedNull;
                        if (!isCableInCar)
                        {
                            _log.Warn("StartCharging_Mennekes: cable is not plugged in");
                            eventType = EventType.ChargingEnded;
                        }
                        else if (data != null)
                        {
                            eventType = EventType.BeforeStartedCharging_ChargingIdWasZero;
                        }

                        // Builds a text of the session data, using "null" for missing ids, which
                        // goes with the event passed to StopCharging.
                        string userIdentificationIdStr = (!UserSession.UserIdentificationId.HasValue) ? "null" : UserSession.UserIdentificationId.Value.ToString();
                        string reservIdStr = (!reservId.HasValue) ? "null" : reservId.Value.ToString();
                        string str = string.Format("chargingSpotCode: {0}, socketNumber: {1}, userIdentificationId: {2}, meterValue: {3}, chargingStarted: {4}, reservationId: {5}",
                                ChStatSettings.Current.StationCode, Socket.SocketCode, userIdentificationIdStr, meterValue.Value, timestamp, reservIdStr);
                        // trueCharging is false because no ChargingStarted was queued yet.
                        StopCharging(false, eventType, str, false);

                        return;
                    }

                    try
                    {
                        // Only new sessions are written to StationState. A failure there is logged
                        // and charging goes on, since the contactor is already on.
                        if (!UserSession.IsResumed)
                            StationState.Current.SetCurrentChargingForSocket(Socket.SocketCode, (int)UserSession.UserId, UserSession.IsTemporaryUserId,
                                (int)UserSession.ChargingId, UserSession.IsTemporaryChargingId,
                                (int)UserSession.UserIdentificationId, UserSession.StartMeterValue, UserSession.Reservation,
                                UserSession.Language.CultureName, UserSession.CardSerial, _log);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("While saving current charging in StationState", ex);
                    }

                    // ChargingStarted is queued only after a valid charging id exists. This
                    // matches the failure path above, which reports no charging start.
                    MonitoringHelper.QueueEventWithoutSending(EventType.ChargingStarted, Socket.SocketCode, "", ChargingStatus);

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging_Mennekes aborted.");
                        return;
                    }

                    // Starts the charging and meter reading timers with equal due time and period.
                    // Both keep running until they are changed elsewhere.
                    _chargingTimer.Change(ChargingTimerInterval, ChargingTimerInterval);
                    _meterReadingTimer.Change(MeterReadingInterval, MeterReadingInterval);

                    StartOcppMeterValuesTimer();

                    LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_ChargingStarted, Socket.SocketCode);
                }
                catch (Exception ex)
                {
                    // Catches the exceptions thrown above, such as a failed current write or an
                    // unsupported protocol. It leaves the spot in HasErrors with the contactor off
                    // and the session cleared.
                    _log.ErrorException("Charging spot " + Socket.SocketCode + " has errors.", ex);

                    Contactor.TurnOff(CableLocking.Unlock, "Error during StartCharging_Mennekes");
                    ChargingStatus = ChargingStatusEnum.HasErrors;
                    LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, Socket.SocketCode);
                    LcdHelper.TurnOnHalfScreenDisplay();
                    SendEndOfChargingMessage("Charging spot " + Socket.SocketCode + " has errors.");
                    UserSession = null;
                }
                finally
                {
                    // Runs on every exit, aborts and early returns included. It publishes the
                    // waiting flag, lets socket events through again and triggers the reporting
                    // timer so queued events go out.
                    _isWaitingForCarReady = isWaitingForCarReady;
                    _log.Debug("IsWaitingForCarReady = " + isWaitingForCarReady + " (after StartCharging)");
                    _isIgnoringSocketEvents = false;
                    LcdHelper.TurnOnHalfScreenDisplay();
                    Station.Instance.TriggerReportingTimer();
                }
            }
        }

        /// <summary>
        /// Ends the start attempt after the cable is lost. It sets NotCharging, asks the user to
        /// plug the cable in and clears the session, but sends no monitoring event.
        /// </summary>
        private void HandleCableLossDuringStartCharging()
        {
            Contactor.TurnOff(CableLocking.Unlock, "HandleCableLossDuringStartCharging");
            ChargingStatus = ChargingStatusEnum.NotCharging;
            LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_PlugCableInSocketX, Socket.SocketCode);
            UserSession = null;
        }

        /// <summary>
        /// Asks the car to get ready instead of failing the start, with the same lock rule as the
        /// start sequence. The signal is retried once.
        /// </summary>
        private void HandleCarReadyLossDuringStartCharging()
        {
            _log.Warn("HandleCarReadyLossDuringStartCharging: CarReady is OFF. Signaling car to get ready...");

            CableLocking cableLock = (_requiresAuthentication) ? CableLocking.Lock : CableLocking.Unlock;

            bool success = Contactor.SignalCarToGetReady(cableLock);
            if (!success)
                success = Contactor.SignalCarToGetReady(cableLock);

            // If both signals fail, the start is abandoned with NotCharging and a
            // CouldNotSendSignalForCarToGetReady event.
            if (!success)
            {
                Contactor.TurnOff(CableLocking.Unlock, "HandleCarReadyLossDuringStartCharging: could not send SignalCarToGetReady to modbus slave"); 
                ChargingStatus = ChargingStatusEnum.NotCharging;
                LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketErrorTryAgain, Socket.SocketCode);
                MonitoringHelper.SendEvent(EventType.CouldNotSendSignalForCarToGetReady, Socket.SocketCode, "Modbus PresetSingleRegister failed.", ChargingStatus);
                UserSession = null;
                LcdHelper.TurnOnHalfScreenDisplay();
            }
            else
            {
                LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_WaitingForCarReady);
                LcdHelper.TurnOnHalfScreenDisplay();

                // Sets the flag and the WaitingForCarReady status together. StartCharging_Mennekes
                // checks this status to set its own local flag, and its finally block writes that
                // flag back.
                _isWaitingForCarReady = true;
                _log.Debug("_isWaitingForCarReady = true HandleCarReadyLossDuringStartCharging");

                ChargingStatus = ChargingStatusEnum.WaitingForCarReady;
            }
        }

        /// <summary>
        /// A failed current read counts as an OverLoading error only while a session is active
        /// (Charging, StoppedCharging or WaitingForCarReady); in any other status it is ignored.
        /// </summary>
        public void ErrorReadingCurrent(object status)
        {
            if ((ChargingStatus == ChargingStatusEnum.Charging)
                || (ChargingStatus == ChargingStatusEnum.StoppedCharging)
                || (ChargingStatus == ChargingStatusEnum.WaitingForCarReady))
            {
                HandleErrorsInCharging(EventType.OverLoading, "");
            }

        }

        /// <summary>
        /// Uses the argument's text as the message when one is given. What happens depends on the
        /// status: an active charge is stopped as a true charge, a waiting spot is stopped without
        /// one, and otherwise it is recorded as an error with no one charging.
        /// </summary>
        public void CurrentTooHigh(object messageObj)
        {
            try
            {
                string message = "Current too high!";
                if (messageObj != null)
                    message = messageObj.ToString();
                Utils.Info(_log, message);

                if (this.ChargingStatus == ChargingStatusEnum.Charging)
                    this.StopCharging(true, EventType.CurrentTooHigh, message, false);
                else if (ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
                    this.StopCharging(false, EventType.CurrentTooHigh, message, false); //send a chargEnd here, but don't send costEndReq, because there was no chargBegin
                else
                    this.HandleErrorsInCharging(EventType.CurrentTooHighButNooneIsCharging, message);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                HandleErrorsInCharging(EventType.ModbusProblem, ex.Message);
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Sets the current immediatelly when something happens (a new car is switched on, etc).
        /// This way we can react immediatelly if the car is asking for more current its cable allows.
        /// </summary>
        public void SetMaxCurrentImmediatelly(Peripherals.ModbusCom.CarPhasesEnum phase)
        {
            // The phase value is stored even when it is No. The current is recalculated and
            // written only when the car reports phases, and the result of SetMaxCurrent is not
            // checked here.
            UserSession.CarPhases = phase;

            if (UserSession.CarPhases != CarPhasesEnum.No)
            {
                MaximumCurrentSettings maximumCurrentSettings = GetMaximumAllowedCurrent();
                SetMaxCurrent(maximumCurrentSettings.MaxCurrent, "SetMaxCurrentImmediatelly");
            }
        }
        #endregion
    }
}
