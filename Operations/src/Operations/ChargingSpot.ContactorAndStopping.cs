/*
 * Handles contactor feedback events for one charging spot and carries out the stop-charging
 * sequence. The contactor handlers compare feedback changes with the charging status and the
 * car-ready signal from the Modbus listener. Unexpected feedback goes to HandleContactorWelding,
 * which marks the spot OutOfOrder and sets _emergencyAbort. Feedback lost during charging is
 * re-checked for a few seconds before StopCharging is called. StopCharging runs under
 * _startStopChargingLock, guarded by _isStoppingCharging: it stops the timers, turns the contactor
 * off, reads the meter, queues monitoring events, and then either waits for the cable to be
 * unplugged or ends the session. SendEndOfChargingMessage signals _endOfChargingMessageSentEvent,
 * which lets SendEndOfChargingWhileRespondingToSocket stop waiting.
 */
namespace Zenvibex.ObraNia.ChargingStation.Operations {
    using System;
    using System.Globalization;
    using System.Threading;
    using Zenvibex.ObraNia.ChargingStation.Common;
    using Zenvibex.ObraNia.ChargingStation.Common.BE;
    using Zenvibex.ObraNia.ChargingStation.Common.Dal;
    using Zenvibex.ObraNia.ChargingStation.Common.Resources;
    using Zenvibex.ObraNia.ChargingStation.IEC15118;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

    /// <summary>
    /// Charging spot is a combination of socket, meter, contactor and cabinet lock.
    /// </summary>
    internal partial class ChargingSpot : IDisposable
    {
        #region Contactor

        #region Event Handlers

        /// <summary>
        /// If no feedback on any phase during charging we shoud stop charging
        /// </summary>
        private void Contactor_ContactorOff(object sender, ContactorOffEventArgs e)
        {
            _log.Debug("#{0} Contactor_ContactorOff", this.Socket.SocketCode);

            try
            {
                // The display is reinitialised on every contactor-off event, before any of the
                // checks below decide what to do.
                LcdHelper.ReinitializeLcdDisplay();

                // With car-ready false while the status is still Charging, the contactor going off
                // is expected. The pending one-shot contactor check is disarmed and both check
                // flags are cleared, so a later timer tick does not act on a charge that is
                // ending.
                if (!_modbusListener.GetCarReady(_chargingSpotIndex) && (_chargingStatus == ChargingStatusEnum.Charging))
                {
                    _isCheckContactorEnabled = false;
                    _contactorCheckCausedByCarReady = false;
                    _checkContactorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _log.Info("#{0} Turned off _checkContactorTimer - both Contactor and CarReady are false", this.Socket.SocketCode);
                }
                // Bit 0 of the last contactor output is taken as whether the contactor should be
                // on. For example, an output of 3 (binary 11) gives true and 2 (binary 10) gives
                // false.
                var contactorLastOn = (((int)e.LastContactorOutput & 0x01) == 0x01);
                var pilotLastOn = _modbusListener.GetCarReady(_chargingSpotIndex);
                // Missing feedback is only suspicious when the contactor should be on and the car
                // is ready. In every other case the handler ends here without stopping anything.
                if (contactorLastOn && pilotLastOn)
                {
                    _log.Info(
                        "#{0} Contactor_ContactorOff: No feedback on any phase, but according to LastContactorOutput ({1}) contactor should be on. CarReady: {2} Will re-check in a second...",
                        this.Socket.SocketCode,
                        (int)e.LastContactorOutput, pilotLastOn);
                    // recheckWasSuccessful becomes false only when a feedback check fails. The
                    // no-feedback flag stays true only if the loop ends through the counter exit
                    // without any feedback being seen.
                    var recheckWasSuccessful = true;
                    var propagateThatThereIsNoFeeedback = true;

                    var counter = 0;
                    var ioAllReadingsOK = true;
                    var ioLastReadingSuccessful = true;
                    while (true)
                    {
                        // Each pass waits one second first, so the first re-check comes one second
                        // after the event and the whole loop blocks the thread that raised the
                        // event.
                        Thread.Sleep(1000);

                        // _emergencyAbort is set by the welding handling. Leaving here means this
                        // handler neither reports nor stops anything.
                        if (_emergencyAbort) return;

                        counter++;

                        // If the IO regained power less than 3000 ms ago, the missing feedback is
                        // put down to that. The loop ends with nothing reported and no stop.
                        if (_modbusListener.GetIoRegainedPowerMs() < 3000)
                        {
                            _log.Info("#{0} Contactor_ContactorOff: exiting loop due to GetIoRegainedPowerMs() < 3000", this.Socket.SocketCode);
                            propagateThatThereIsNoFeeedback = false;
                            recheckWasSuccessful = true;
                            break; // not to leave contactor on and thus have a RCD
                        }

                        // More than 4 bad IO readings abandons the whole handler without stopping
                        // charging. A count from 1 to 4 skips the rest of this pass and marks the
                        // readings as not all OK. The counter still advances, and the loop keeps
                        // going for as long as the count stays in that range.
                        var ioBadReadings = _modbusListener.GetIoBadReadingsCount();
                        if (ioBadReadings > 4)
                        {
                            _log.Warn("#{0} Contactor_ContactorOff: exiting method due to Bad IO readings count = {1}", this.Socket.SocketCode, ioBadReadings);
                            return;
                        }
                        else if (ioBadReadings > 0)
                        {
                            _log.Debug("#{0} Contactor_ContactorOff: skipping loop due to Bad IO readings count = {1}", this.Socket.SocketCode, ioBadReadings);
                            ioAllReadingsOK = false;
                            ioLastReadingSuccessful = false;
                            continue;
                        }
                        else
                        {
                            // After a bad pass, the next clean pass marks the last reading as
                            // successful again. ioAllReadingsOK is never reset to true within this
                            // call.
                            if (!ioAllReadingsOK)
                            {
                                ioLastReadingSuccessful = true;
                            }
                        }

                        // With clean IO throughout, passes 1 to 3 check feedback and pass 4 breaks
                        // here with the no-feedback flag still true, so the stop follows about
                        // four seconds after the event. After bad readings, the first clean pass
                        // with a counter above 3 breaks instead.
                        if (counter > 3)
                        {
                            if (ioAllReadingsOK)
                            {
                                _log.Debug("#{0} Contactor_ContactorOff: loop exit condition met. Counter = {1} ioAllReadingsOK = {2} ", this.Socket.SocketCode, counter, ioAllReadingsOK);
                                break;
                            }
                            if (ioLastReadingSuccessful)
                            {
                                _log.Info("#{0} Contactor_ContactorOff: loop exit condition met. Counter = {1} ioLastReadingSuccessful = {2} ", this.Socket.SocketCode, counter, ioLastReadingSuccessful);
                                break;
                            }
                        }

                        FeedbackStateEnum feedbackState;
                        // I will not consider that contactor is off, if no voltage is measured during charging - 
                        // re-check will be carried out.
                        contactorLastOn = (((int)this.Contactor.LastContactorOutput & 0x01) == 0x01);
                        // The output bit is read again from the contactor itself rather than from
                        // the event arguments. If the contactor was turned off meanwhile, or
                        // car-ready dropped, the loop ends in the else branch.
                        if (contactorLastOn && _modbusListener.GetCarReady(_chargingSpotIndex))
                        {
                            // if recheck succeed break out of the loop
                            if (_socketControllerStates.FeedbackState != FeedbackStateEnum.AllOff)
                            {
                                // Feedback flags are logged as 8 binary digits. For example, flags
                                // of 5 are logged as 00000101.
                                _log.Info(
                                    "#{0} Contactor_ContactorOff: Exited contactor re-checking. Feedback on phases {1}",
                                    this.Socket.SocketCode,
                                    Convert.ToString(_socketControllerStates.FeedbackFlags, 2).PadLeft(8, '0'));
                                propagateThatThereIsNoFeeedback = false;
                                break;
                            }

                            // The cached controller state is checked first, and an active feedback
                            // check is made only while it still reports AllOff. A failed check
                            // does not end the loop, so a later pass can overwrite the result. If
                            // the counter exit is reached with the last check failed, the stop
                            // below uses the could-not-check event.
                            recheckWasSuccessful = this.Contactor.CheckFeedbackState("Contactor_ContactorOff", out feedbackState);
                            if (recheckWasSuccessful && feedbackState != FeedbackStateEnum.AllOff)
                            {
                                _log.Info(
                                    "#{0} Contactor_ContactorOff: Exited contactor re-checking. Feedback on phases {1}",
                                    this.Socket.SocketCode,
                                    Convert.ToString(_socketControllerStates.FeedbackFlags, 2).PadLeft(8, '0'));
                                propagateThatThereIsNoFeeedback = false;
                                break;
                            }
                        }
                        else // if contactor is off there is no sense to re-check, because charging is stopped
                        {
                            // Also reached when car-ready has dropped. In either case nothing is
                            // reported and no stop is made here.
                            _log.Info(
                            "#{0} Contactor_ContactorOff: Exited contactor re-checking.",
                            this.Socket.SocketCode);
                            propagateThatThereIsNoFeeedback = false;
                            break;
                        }
                    } // end while

                    // A failed last check stops with an event treated as an error. Otherwise, if
                    // no feedback was found, the no-feedback event is sent and then the stop
                    // follows.
                    if (!recheckWasSuccessful)
                    {
                        StopCharging(
                        true,
                        EventType.CouldNotCheckFeedbackAfterContactorOff,
                        "Could not check feedback after Contactor_ContactorOff. ChargingStatus was " + _chargingStatus,
                        true);
                    }
                    else if (propagateThatThereIsNoFeeedback)
                    {
                        MonitoringHelper.SendEvent(EventType.NoElectricalFeedbackDuringCharging, this.Socket.SocketCode, "No feedback on any phase during " + _chargingStatus.ToString(), _chargingStatus);

                        // The status is read after the event has been sent. For Charging or
                        // WaitingForCarReady, the stop uses PowerSupplyPhaseLost and then sets
                        // OutOfOrder and clears the session here too, whatever StopCharging
                        // returned. Any other status gets a plain stop with no error event.
                        if (this.ChargingStatus == ChargingStatusEnum.Charging || this.ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
                        {
                            StopCharging(true,
                            EventType.PowerSupplyPhaseLost,
                            "All Phases lost", true);
                            this.ChargingStatus = ChargingStatusEnum.OutOfOrder;
                            LcdHelper.TurnOnHalfScreenDisplay();
                            this.UserSession = null;
                        }
                        else
                        {
                            StopCharging(true);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are logged and swallowed, so none propagates back to the code that
                // raised the contactor event.
                _log.ErrorException("", exc);
            }
        }

        /// <summary>
        /// Runs when contactor feedback appears. SelfTest is ignored. In WaitingForCarReady,
        /// feedback is fine when the car is ready. In Charging, only the check timer is adjusted.
        /// Any other status, or WaitingForCarReady without car-ready, is handled as welding.
        /// </summary>
        private void Contactor_ContactorOn(object sender, EventArgs e)
        {
            Utils.Debug(_log, "Contactor_ContactorOn");

            bool isCarReady = false;
            EventType errorType = EventType.ContactorDidntTurnOff;
            if (ChargingStatus == ChargingStatusEnum.SelfTest)
            {
                _log.Debug("ContactorOn event during SelfTest.");
                return;
            }

            // Only a ContactorOn with the flag still clear writes this note; the flag is then set.
            if (!_wasContactorOnTheLastTime)
            {
            _wasContactorOnTheLastTime = true;
                _log.Debug("Feedback on socket " + Socket.SocketCode + " turned on. Disregard the warning.");
            }

            string eventMessage;
            if (ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
            {
                isCarReady = _modbusListener.GetCarReady(_chargingSpotIndex);
                if (isCarReady) return;

                _log.Error("CarReady was false during WaitingForCarReady, but contactor has turned on");
                eventMessage = "CarReady was false during WaitingForCarReady, but contactor has turned on";
            }
            else if (ChargingStatus == ChargingStatusEnum.Charging)
            {
                // In Charging with the car ready, the contactor check is disarmed. Without
                // car-ready, a single check is armed to fire once after 3000 ms, since its period
                // is Infinite, and it is marked as not caused by car-ready.
                isCarReady = _modbusListener.GetCarReady(_chargingSpotIndex);
                if (isCarReady)
                {
                    _isCheckContactorEnabled = false;
                    _checkContactorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                else
                {
                    _checkContactorTimer.Change(3000 /* ms */, Timeout.Infinite);
                    _isCheckContactorEnabled = true;
                    _contactorCheckCausedByCarReady = false;
                }
                return;
            }
            else
            {
                isCarReady = _modbusListener.GetCarReady(_chargingSpotIndex);
                eventMessage = "ChargingStatus was " + ChargingStatus + ", but contactor has turned on";
            }
            // Setting _emergencyAbort before the welding handling makes a re-check loop in
            // Contactor_ContactorOff exit at its next pass.
            _emergencyAbort = true;
            HandleContactorWelding(errorType, eventMessage);
        }

        /// <summary>
        /// Only disarms the contactor check timer, and only when car-ready is false during
        /// Charging. Every other combination leaves the timer as it is.
        /// </summary>
        private void Contactor_ContactorLostAPhase(object sender, EventArgs e)
        {
            _log.Debug("Contactor_ContactorLostAPhase");

            try
            {
                // in order not to start timer after the charging has ended
                if (!_modbusListener.GetCarReady(_chargingSpotIndex) && (_chargingStatus == ChargingStatusEnum.Charging))
                {
                    _isCheckContactorEnabled = false;
                    _contactorCheckCausedByCarReady = false;
                    _checkContactorTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _log.Info("Turned off _checkContactorTimer - CarReady is false and we lost one phase");
                }
            }
            catch (Exception exc)
            {
                _log.ErrorException("", exc);
            }
        }

        /// <summary>
        /// Routes statuses like Contactor_ContactorOn, except that Charging is ignored without
        /// touching the check timer. _emergencyAbort is left to HandleContactorWelding to set.
        /// </summary>
        private void Contactor_ContactorGainedAPhase(object sender, EventArgs e)
        {
            _log.Debug("Contactor_ContactorGainedAPhase");

            try
            {
                bool isCarReady = false;
                if (ChargingStatus == ChargingStatusEnum.SelfTest)
                {
                    return;
                }
                else if (ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
                {
                    isCarReady = _modbusListener.GetCarReady(_chargingSpotIndex);
                    if (isCarReady) return;

                    _log.Error("CarReady was false during WaitingForCarReady, but some phases on contactor have feedback");
                }
                else if (ChargingStatus == ChargingStatusEnum.Charging)
                {
                    return;
                }
                else
                {
                    _log.Error("ChargingStatus was " + ChargingStatus + ", but some phases on contactor have feedback");
                }

                HandleContactorWelding(
                    EventType.ContactorDidntTurnOff,
                    "ContactorGainedAPhase event was caught when it shouldn't be (some phases on contactor have voltage).");
            }
            catch (Exception exc)
            {
                _log.ErrorException("", exc);
            }
        }

        /// <summary>
        /// SelfTest is excluded here as well, because StopCharging's finally clause also calls this
        /// method. The event is sent after the status change, so it carries whatever
        /// _chargingStatus holds at that point.
        /// </summary>
        private void HandleContactorWelding(EventType eventType, string eventMessage)
        {
            // if selftest do not interfere
            if (_chargingStatus == ChargingStatusEnum.SelfTest) return;

            _log.Error("Socket {0}: Possible contactor welding!, state: {1}", Socket.SocketCode, _chargingStatus);
            this.Contactor.SendContactorWeldingSignal();
            _emergencyAbort = true;

            this.ChargingStatus = ChargingStatusEnum.OutOfOrder;
            MonitoringHelper.SendEvent(eventType, this.Socket.SocketCode, eventMessage, _chargingStatus);
        }
        #endregion
        #endregion

        /// <summary>
        /// Stops without an error event, so the stop is not treated as an error unless the
        /// contactor or the meter fails.
        /// </summary>
        public bool StopCharging(bool trueCharging)
        {
            return StopCharging(trueCharging, null, null, false);
        }

        /// <summary>
        /// Returns false when the stop is treated as an error or throws. It returns true otherwise,
        /// including when another stop is already running.
        /// </summary>
        public bool StopCharging(bool trueCharging, EventType? errorEventType, string errorEventMessage, bool shouldTreatEventAsError)
        {
            var retVal = true; // to be returned

            var errorEventCode = errorEventType.HasValue ? errorEventType.ToString() : "NULL";
            // The flag is checked before the lock is taken. A second call made while a stop is
            // running, for example from a contactor handler, returns true at once instead of
            // waiting and stopping twice. Its error event is only logged.
            if (_isStoppingCharging)
            {
                _log.Warn("Socket {0}: StopCharging is already in progress. Bailing out! " +
                        "Parameters were: User id: {1} IsTemporaryUserId: {2} " +
                            "Charging Id: {3} IsTemporaryChargingId: {4} errorEventCode: {5}",
                        Socket.SocketCode,
                        this.UserSession?.UserId,
                        this.UserSession?.IsTemporaryUserId,
                        UserSession?.ChargingId,
                        UserSession?.IsTemporaryChargingId,
                        errorEventCode);

                return true;
            }

            lock (_startStopChargingLock)
            {
                _isStoppingCharging = true;
                _log.Debug("Socket {0}: StopCharging started", Socket.SocketCode);

                StationState.Current.RemoveCurrentChargingData(this.Socket.SocketCode, _log);

                var errorType = EventType.None;
                var introducedEvent = false;
                // Without an event type, shouldTreatEventAsError is forced to false. With one, the
                // event is queued but not sent, and introducedEvent records this so the same event
                // is not queued again below.
                if (!errorEventType.HasValue) shouldTreatEventAsError = false;
                else
                {
                    MonitoringHelper.QueueEventWithoutSending(errorEventType.Value, Socket.SocketCode, errorEventMessage, _chargingStatus);
                    errorType = errorEventType.Value;
                    introducedEvent = true;
                }

                Utils.Info(_log, "Socket {0}: StopCharging parameters: User id: {1} IsTemporaryUserId: {2} " +
                        "Charging Id: {3} IsTemporaryChargingId: {4} errorEventCode: {5}",
                        Socket.SocketCode,
                        this.UserSession?.UserId,
                        this.UserSession?.IsTemporaryUserId,
                        UserSession?.ChargingId,
                        UserSession?.IsTemporaryChargingId,
                        errorEventCode);

                try
                {
                    // Socket events are ignored for the rest of the stop. The flag is cleared
                    // again in the finally clause.
                    _isIgnoringSocketEvents = true;

                    if (UserSession != null && UserSession.CommSession15118 != null)
                        UserSession.CommSession15118.SignalEvToStopCharging();
                    _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _meterReadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _ocppMeterValueSampleTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    // The status from before the stop is kept only for the warning below. From
                    // here on the spot reports StoppedCharging.
                    var statusBeforeStop = this.ChargingStatus;
                    this.ChargingStatus = ChargingStatusEnum.StoppedCharging;
                    LcdHelper.WriteFullScreen(
                    CurrentLanguage.CultureName,
                    CurrentLanguage.FullLcd_ChargingStopping,
                    this.Socket.SocketCode);
                    // The maximum allowed current is set to 0 before the contactor is opened.
                    _modbusListener.SetMaximumAllowedCurrent(this.Socket.SocketCode, 0);

                    if (statusBeforeStop != ChargingStatusEnum.Charging && statusBeforeStop != ChargingStatusEnum.StoppedCharging)
                    {
                        _log.Warn("StopCharging() was called, but ChargingStatus was " + statusBeforeStop);
                    }

                    {
                        // blocks if contactor is off

                        var contactOffSuccessfully = this.Contactor.TurnOff(CableLocking.Unlock, "StopCharging");
                        // If turning off fails, error handling is forced with
                        // ContactorDidntTurnOff. introducedEvent is cleared so that the check
                        // below queues the new type when the caller gave an event type.
                        if (contactOffSuccessfully)
                        {
                            // With the cable still in the car, the unplug message is shown.
                            // Otherwise the charged amount is shown, but only for a true charging.
                            if (_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                            {
                                LcdHelper.WriteFullScreen(
                                    CurrentLanguage.CultureName,
                                    CurrentLanguage.FullLcd_ChargingEndedUnplugTheCable,
                                    this.Socket.SocketCode);
                            }
                            else if (trueCharging)
                            {
                                LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_ChargedAmount,
                                    GetChargedAmountString());
                            }
                        }
                        else
                        {
                            shouldTreatEventAsError = true;
                            errorType = EventType.ContactorDidntTurnOff;
                            errorEventMessage = "";
                            introducedEvent = false;
                        }
                    }
                    // The waiting-for-car-ready flag is cleared whether or not the contactor
                    // turned off.
                    _isWaitingForCarReady = false; _log.Debug("_isWaitingForCarReady = false StopCharging");

                    Nullable<float> currentMeterValue = null;

                    // 3 attempts to obtain meter value because it is really important
                    for (int i = 0; i < 3; i++)
                    {
                        // Up to three reads are made, with a one-second sleep after each null or
                        // NaN result. In the worst case that is three reads plus three seconds.
                        currentMeterValue = MeterReadingManager.ReadMeterValue(TaskPriority.HighPriority);
                        if ((currentMeterValue == null) || float.IsNaN(currentMeterValue.Value))
                        {
                            if (currentMeterValue == null)
                            {
                                _log.Warn("Socket {0}: meterValue = null while stopping charging", Socket.SocketCode);
                            }
                            else if (float.IsNaN(currentMeterValue.Value))
                            {
                                _log.Warn("Socket {0}: meterValue = NaN while stopping charging", Socket.SocketCode);
                            }

                            Thread.Sleep(1000);
                        }
                        else break;
                    }

                    // When all three reads fail, the error type is replaced, which also overrides
                    // a ContactorDidntTurnOff set above. shouldTreatEventAsError is not changed by
                    // this.
                    if (currentMeterValue == null || float.IsNaN(currentMeterValue.Value))
                    {
                        errorType = EventType.StopChargingErrorWhenContactorIsOnAfterSpecifiedTime;
                        errorEventMessage = "";
                        introducedEvent = false;
                    }
                    
                    // A type is queued here only when the caller gave an event type and the
                    // current type has not been queued yet. For example, a caller's
                    // PowerSupplyPhaseLost followed by a failed meter read queues the meter error
                    // in addition to the original event.
                    if (errorEventType != null && !introducedEvent)
                    {
                        Utils.Debug(_log, "Error while stopping charging. Event type: " + errorType);
                        MonitoringHelper.QueueEventWithoutSending(errorType, Socket.SocketCode, errorEventMessage, _chargingStatus);
                    }

                    // On the error path, the end message is sent on this thread before the session
                    // is cleared. The order matters because SendEndOfChargingMessage does nothing
                    // once UserSession is null.
                    if (shouldTreatEventAsError)
                    {
                        retVal = false;
                        this.ChargingStatus = ChargingStatusEnum.OutOfOrder;
                        LcdHelper.WriteFullScreen(
                            CurrentLanguage.CultureName,
                            CurrentLanguage.FullLcd_SocketNotWorking,
                            this.Socket.SocketCode);
                        LcdHelper.TurnOnHalfScreenDisplay();

                        SendEndOfChargingMessage("StopCharging has errors: " + errorType);

                        this.UserSession = null;
                    }
                    else
                    {
                        // ChargingEnded is stamped here. SendEndOfChargingMessage stamps it only
                        // if it is still null.
                        if (this.UserSession != null)
                            this.UserSession.ChargingEnded = DateTime.Now;

                        // With the cable still in the car the status stays Ending and the plug-out
                        // timer limits the wait. Without it the spot becomes Available once the
                        // end message has been sent, since ending the session drops it.
                        if (_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                        {
                            // we send asynchronous, because if server has notified about the end of charging we do release entire object space
                            WaitCallback caller = SendEndOfChargingMessage;
                            // The end message is queued to the thread pool so this method does not
                            // wait for it. The plug-out timer then fires once after
                            // CablePlugOutMaxTime.
                            ThreadPool.QueueUserWorkItem(caller, "StopCharging");
                            this.ChargingStatus = ChargingStatusEnum.StoppedCharging;
                            // The message shown depends only on whether the caller gave an error
                            // event type.
                            if (errorEventType != null)
                                LcdHelper.WriteFullScreen(
                                CurrentLanguage.CultureName,
                                CurrentLanguage.FullLcd_SocketErrorTryAgain);
                            else
                            {
                                LcdHelper.WriteFullScreen(
                                CurrentLanguage.CultureName,
                                CurrentLanguage.FullLcd_ChargingEndedUnplugTheCable,
                                this.Socket.SocketCode);
                            }
                            _cablePlugOutTimer.Change(CablePlugOutMaxTime, Timeout.Infinite);
                        }
                        else
                        {
                            // Waits up to 10000 ms in 300 ms slices for the end message: 10000 /
                            // 300 gives 33 slices, or 9900 ms at most. Only then is the status set
                            // to NotCharging and the session ended.
                            SendEndOfChargingWhileRespondingToSocket(10000, 300);
                            this.ChargingStatus = ChargingStatusEnum.NotCharging;
                            EndChargingSession(trueCharging);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // On an exception the spot goes OutOfOrder and the session is cleared. No end
                    // message is sent on this path.
                    retVal = false;

                    _log.ErrorException("Error while stopping charging", exc);
                    this.ChargingStatus = ChargingStatusEnum.OutOfOrder;
                    LcdHelper.WriteFullScreen(
                         CurrentLanguage.CultureName,
                         CurrentLanguage.FullLcd_SocketNotWorking,
                         this.Socket.SocketCode);
                    this.UserSession = null;
                    LcdHelper.TurnOnHalfScreenDisplay();
                }
                finally
                {
                    // Runs after every stop, successful or not. Socket events are accepted again
                    // before the extra contactor check below.
                    _isIgnoringSocketEvents = false;
                    LcdHelper.TurnOnHalfScreenDisplay();

                    try
                    {
                        // A second turn-off is tried whenever the controller still reports
                        // feedback. A failure is handled as welding, and any exception in this
                        // block is swallowed so the rest of the finally clause still runs.
                        if (_socketControllerStates.FeedbackState != FeedbackStateEnum.AllOff)
                        {
                            // Make extra effort to turn off contactor after charging has ended. Because if it isn't off we have a problem.
                            var contactOffSuccessfully = this.Contactor.TurnOff(CableLocking.Unlock, "StopCharging...finally clause");
                            if (!contactOffSuccessfully)
                            {
                                HandleContactorWelding(EventType.ContactorDidntTurnOff,
                                   "Charging has ended, but contactor is still on");
                            }
                        }
                    }
                    catch { }

                    // The ChargingEnded event is queued last, and the flush sends it together with
                    // every event queued earlier during this stop.
                    TriggerRecalculationOnOtherChargingSpot();

                    MonitoringHelper.QueueEventWithoutSending(EventType.ChargingEnded, Socket.SocketCode, "", _chargingStatus);
                    MonitoringHelper.FlushEvents();
                    Station.Instance.TriggerReportingTimer();
                    Station.Instance.NewSoftwareInstallationCheck();
                    // The flag is cleared only after all of the above, so a StopCharging that
                    // arrives during this clean-up still bails out.
                    _isStoppingCharging = false;

                    // If the cable is already out while the status is still StoppedCharging, the
                    // unplugging may have happened while socket events were ignored, so
                    // CableUnplugged is called directly.
                    if (ChargingStatus == ChargingStatusEnum.StoppedCharging
                        && !_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                    {
                        CableUnplugged();
                    }
                }
                return retVal;
            }
        }

        #region OCPP Helpers
        /// <summary>
        /// Sends the end message on the thread pool while keeping the display up to date, and
        /// returns when the message is signalled as sent or the slices run out. If waitingMs is
        /// smaller than one slice, there are zero loops and no wait.
        /// </summary>
        private void SendEndOfChargingWhileRespondingToSocket(int waitingMs, int oneIterationWaitingMs)
        {
            int loops = waitingMs / oneIterationWaitingMs;

            WaitCallback currentEndMessageSender = SendEndOfChargingMessage;
            // The event is reset before the sender is queued, so a Set left over from an earlier
            // send cannot end this wait at once.
            _endOfChargingMessageSentEvent.Reset();
            ThreadPool.QueueUserWorkItem(currentEndMessageSender, "SendEndOfChargingWhileRespondingToSocket");

            bool amountOfEnergyHasBeenShown = false;
            for (int i = 0; i < loops; i++)
            {
                // The charged amount is written at most once, on the first slice that finds the
                // cable out of the car.
                if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex) && !amountOfEnergyHasBeenShown)
                {
                    amountOfEnergyHasBeenShown = true;
                    LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_ChargedAmount, GetChargedAmountString());
            }

                // A signal breaks the loop early. Otherwise each slice waits its full length.
                bool eventSignalled = _endOfChargingMessageSentEvent.WaitOne(oneIterationWaitingMs, false);
                if (eventSignalled)
                {
                    break;
                }
            }
            _log.Debug("Ended SendEndOfChargingWhileRespondingToSocket");
        }

        /// <summary>
        /// The caller argument is only a label for the log, which fits the WaitCallback signature.
        /// The lock keeps concurrent sends from the thread pool and from StopCharging apart. The
        /// event is reset on entry and set in the finally block even on an early return or an
        /// exception, so any waiter is released.
        /// </summary>
        private void SendEndOfChargingMessage(object caller)
        {
            if(caller != null)
                _log.Debug("SendEndOfChargingMessage from " + caller.ToString());
            else
                _log.Debug("SendEndOfChargingMessage from unknown caller");

            lock (_lockSendEndOfChargingMessage)
            {
                _endOfChargingMessageSentEvent.Reset();
                try
                {
                    if (UserSession == null)
                    {
                        _log.Warn("Cannot SendEndOfChargingMessage because UserSession is null");
                        return;
                    }

                    if (UserSession.ChargingId == null) // this should not happen because we are generating ChargingId even in temporary mode. only the flag says whether this id come from server or not. but remains here for backwards compatibility if that fails.
                    {
                        _log.Warn("Cannot SendEndOfChargingMessage because UserSession.ChargingId is null");
                        return;
                    }

                    // If ChargingEnded was not stamped, the time of sending is used.
                    if (UserSession.ChargingEnded == null)
                        UserSession.ChargingEnded = DateTime.Now;

                    long? reservId = null;
                    if (UserSession.Reservation != null)
                        reservId = UserSession.Reservation.ReservId;

                    // Both protocols report the last non-null meter value, not the reading taken
                    // during the stop. Zenvibex1_0 also sends the socket code and reservation id,
                    // and OCPP1_6 sends the card serial. Any other protocol throws, and the event
                    // is still set by the finally block.
                    switch (ChStatSettings.Current.MonitoringCommunicationProtocol)
                    {
                        case CentralSystemCommProtocolEnum.Zenvibex1_0:
                            MonitoringHelper.SendAfterFinishedCharging(
                            Socket.SocketCode,
                            UserSession.ChargingId.Value,
                            UserSession.IsTemporaryChargingId,
                            MeterReadingManager.LastNonNullMeterValue,
                            UserSession.ChargingEnded.Value,
                            reservId);
                            break;
                        case CentralSystemCommProtocolEnum.OCPP1_6:
                            MonitoringHelper.OCPP1_6_StopTransaction(
                            UserSession.ChargingId.Value,
                            UserSession.IsTemporaryChargingId,
                            UserSession.CardSerial,
                            UserSession.ChargingEnded.Value,
                            MeterReadingManager.LastNonNullMeterValue);
                            break;
                        default:
                            throw new ApplicationException("Cannot send end of charging message. Unsupported protocol: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
                    }
                }
                finally
                {
                    // Send a signal in both productive and OCPP exceptions (if someone waits for it, he will continue) s.a. SendEndOfChargingWhileRespondingToSocket
                    _endOfChargingMessageSentEvent.Set();
                }
            }
        }
        #endregion

        /// <summary>
        /// Shows the charged amount for a true charging before clearing the session, because the
        /// amount is computed from the session's start reading.
        /// </summary>
        private void EndChargingSession(bool trueCharging)
        {
            if (trueCharging)
                LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_ChargedAmount, GetChargedAmountString());
            this.UserSession = null;
        }

        /// <summary>
        /// Uses the language's decimal separator, or a comma when none is set. A null amount is
        /// formatted as 0. For example, 12.34 with a comma separator becomes "12,3".
        /// </summary>
        public string GetChargedAmountString()
        {
            var formatProviderDecimal = new NumberFormatInfo();
            if (CurrentLanguage.DecimalSeparator != null)
                formatProviderDecimal.NumberDecimalSeparator = CurrentLanguage.DecimalSeparator;
            else formatProviderDecimal.NumberDecimalSeparator = ",";

            var chargedAmount = this.GetChargedAmount() ?? 0f;
            return string.Format(formatProviderDecimal, "{0:0.0}", chargedAmount);
        }

        public float? GetChargedAmount()
        {
            // Null when there is no session, the session has no start reading or the difference
            // is NaN. For example, 1530.5 - 1518.2 gives 12.3.
            if (this.UserSession == null || this.UserSession.StartMeterValue == null) return null;

            // NaN results when either the last meter value or the start reading is NaN.
            float chargedAmount = MeterReadingManager.LastNonNullMeterValue - this.UserSession.StartMeterValue.Value;
            if (float.IsNaN(chargedAmount)) return null;

            return chargedAmount;
        }

        /// <summary>
        /// Reports the flag that StopCharging clears.
        /// </summary>
        public bool IsWaitingForCarReady
        {
            get { return _isWaitingForCarReady; }
        }
    }
}
