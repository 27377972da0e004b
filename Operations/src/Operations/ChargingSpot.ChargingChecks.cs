/*
 * Runs the periodic safety checks for one charging spot during a session. ChargingTimer_Tick reads
 * the car-ready and cable states from the Modbus listener and fills in the car's phase count when
 * the session lacks one. It then compares the contactor feedback flags with the phase voltages
 * that VoltageReadingTimer_Tick stored in _voltageOld, and a fault that persists across ticks ends
 * the session through HandleErrorsInCharging. VoltageReadingTimer_Tick rereads the phase voltages
 * and reports lost or regained phases through PowerSupplyPhaseHandle, which stops charging when
 * the spot's configured charging phase drops. EmergencyLoadBalancing and RecalculateTargetCurrent
 * adjust the current limit from outside, and TriggerRecalculationOnOtherChargingSpot asks the
 * sibling spot to recompute its limit.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    internal partial class ChargingSpot : IDisposable
    {
        /// <summary>
        /// Handles the following events:
        /// - car has opened its contactor
        /// </summary>
        /// <param name="state"></param>
        void ChargingTimer_Tick(object state)
        {
            // Need to turn timer off at the beginning or else tick events might be fired repeatedly if the timer is durable.
            if (ChargingStatus != ChargingStatusEnum.Charging)
            {
                // Setting both due time and period to Timeout.Infinite stops the timer, and the
                // tick then returns without running any checks.
                _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _log.Info("ChargingTimer_Tick was called, but ChargingStatus = " + ChargingStatus.ToString() + ". Turning ChargingTimer off.");
                return;
            }
            // malo kasneje : glej se, ce je prejsnji proces odlocanja izklopa potrzen se izvaja. 
            // Ce je se se izvaja, potem ignoriraj cikel...

            bool hasErrors;
            string hasErrorsText;
            EventType eventType;
            bool contactorOnTheLastTime;
            DlmsMeterReadingManager dlmsMeterReadingManager;



            // _isProcessingTick keeps ticks from overlapping: if an earlier tick is still running
            // on another thread, this one returns at once. The flag is cleared in the finally
            // block, so an exception cannot leave later checks blocked.
            lock (_isProcessingTickLock)
            {
                if (_isProcessingTick)
                    return;

                _isProcessingTick = true;
            }


            _log.Debug("#{0} ChargingTimer_Tick ChargingStatus={1}", Socket.SocketCode, ChargingStatus);

            try {

                hasErrors = false;
                hasErrorsText = "";
                eventType = EventType.None;

                #region check if car has opened its contactor
                // This stays true unless the Modbus listener reports that the car is not ready,
                // and that read is taken under _carReadyLock.
                contactorOnTheLastTime = true;
                lock (_carReadyLock)
                {
                    if (!_modbusListener.GetCarReady(_chargingSpotIndex))
                        contactorOnTheLastTime = false;
                }
                #endregion check if car has opened its contactor

                #region check if PlugAndCharge car is connected in right mode
                // A CarPhases of 0 means the session does not yet know the phase count. For a DLMS
                // meter the count comes from the meter manager, which is forced to read the
                // current first while its count is still 0. For other meters the count comes from
                // the Modbus listener.
                if (this.UserSession != null)
                {
                    if (this.UserSession != null && this.UserSession.CarPhases == 0)
                    {
                        if (_meterCommunicationType == MeterCommunicationType.DLMS)
                        {
                            // The as cast expects MeterReadingManager to be a
                            // DlmsMeterReadingManager whenever the communication type is DLMS.
                            dlmsMeterReadingManager = MeterReadingManager as DlmsMeterReadingManager;
                            if (dlmsMeterReadingManager.CarActualPhasesUsed == 0)
                            {
                                dlmsMeterReadingManager.ReadCurrent(TaskPriority.LowPriority, true);
                            }

                            this.UserSession.CarPhases = dlmsMeterReadingManager.CarActualPhasesUsed;
                        }
                        else
                            this.UserSession.CarPhases = _modbusListener.GetCarPhases(_chargingSpotIndex);

                        // While the count stays 0, the limit is left unchanged and the lookup
                        // repeats on every tick.
                        if (this.UserSession.CarPhases != 0)    // to je potrebno, saj se lahko avto sele sedaj klopi
                        {
                            var settings = this.GetMaximumAllowedCurrent();
                            this.SetMaxCurrent(settings.MaxCurrent, "ChargingTimer_Tick");
                        }
                    }
                }
                #endregion check if PlugAndCharge car is connected in right mode

                #region check contactor state

                // The contactor check runs only while the car reports ready. Otherwise the fault
                // state is reset in the else branch below.
                if (contactorOnTheLastTime)
                {
                    FeedbackStateEnum lastFeedbackState = this._socketControllerStates.FeedbackState;

                    // Feedback Off resets the fault counter and the grace flag, so a later fault
                    // starts counting from zero.
                    if (lastFeedbackState == FeedbackStateEnum.Off)     // this means that contactor is OFF, so there is nothing else to check
                    {
                        _wasContactorOnTheLastTime = true;
                        _symetryFaultCount = 0;
                    }
                    else
                    {


                        // FeedbackFlags holds one bit per phase, with bit 0 for L1. The voltages
                        // are the last result that VoltageReadingTimer_Tick stored, not a fresh
                        // read.
                        Byte flags = _socketControllerStates.FeedbackFlags;
                        float?[] v1 = _voltageOld;
                        int i, j;

                        // A three-phase socket checks indexes 0 to 2. A one-phase socket checks
                        // only its configured phase, converted from the 1-based setting, so
                        // PhaseUsedForOnePhaseCharging = 2 gives error_start = error_end = 1,
                        // which is L2.
                        byte error_start = 0;
                        byte error_end = 2;

                        if (!Socket.IsChargingPowerThreePhase)
                        {
                            // Socket code "2" selects the settings at index 1, and any other code
                            // selects index 0.
                            int soc = Socket.SocketCode == "2" ? 1 : 0; // na ta nacin sem se znebil priloge pri preverjanju napetosti iz DLMS meritve - mora se na boljs ponesti
                            error_start = (byte)(ChStatSettings.Current.ChargingSpots[soc].PhaseUsedForOnePhaseCharging - 1);
                            error_end = error_start;
                        }

                        string missingVoltages = "";
                        // Each checked phase with no stored voltage is appended as "L{n}, ", for
                        // example "L1, L3, ".
                        for (i = error_start; i <= error_end; i++ )
                        if (!v1[i].HasValue)  
                            missingVoltages += string.Format("L{0}, ", i + 1);
                            

                        bool isAnyVoltageMissing = false;
                        if (missingVoltages != "")
                        {                       
                            // Cuts the trailing ", ", so "L1, L3, " becomes "L1, L3".
                            missingVoltages = missingVoltages.Substring(0, missingVoltages.Length - 2);

                            _log.Debug("checkContactor: missing voltages {0} on ChSpot {1}", missingVoltages, Socket.SocketCode);
                            
                            isAnyVoltageMissing = true;
						}
						
                        bool isSymmetric = false;
                        string symatryFaultStr = "";

                        // Missing voltages skip the symmetry check and reset the counter, so a
                        // failed meter read never counts toward a contactor fault.
                        if (isAnyVoltageMissing)       // lahko je crash vira napajanja 
                        {
                            _symetryFaultCount = 0;
                            isSymmetric = true;
                        }
                        else
                        {
                            // isSymmetric stays true only when every checked phase's feedback
                            // bit agrees with its voltage. Exactly 100 V counts as no voltage, the
                            // same as in the phase-loss check.
                            isSymmetric = true;
                            for (j = error_start; j <= error_end; j++)
                            {
                                // Example: 230 V with the phase bit set agree. 0 V with the bit
                                // set, or 230 V with the bit clear, marks that phase as faulty.
                                bool expectedVoltageOnPhase = (v1[j] > 100 && v1[j].HasValue);
                                // 1 << j selects the feedback bit for phase j, so j = 2 tests
                                // 0x04.
                                bool voltageOnPhaseKnownExpression = (flags & (1 << j)) > 0;

                                if (expectedVoltageOnPhase != voltageOnPhaseKnownExpression)
                                {
                                    isSymmetric = false;
                                    symatryFaultStr += string.Format("L{0}, ", j + 1);
                                }
                            }

                            if (isSymmetric)
                            {
                                _symetryFaultCount = 0;
                            }
                            else
                            {
                                // The count grows only over consecutive asymmetric ticks. A
                                // symmetric tick, or a tick with missing voltages, resets it to 0.
                                _symetryFaultCount++;
                                symatryFaultStr = symatryFaultStr.Substring(0, symatryFaultStr.Length - 2);
                            }

                        }

                        _log.Debug("states:  SymetryFaults:{0}, currentSymetry:{1}, lastFeedbackState={2}, ContactorOnTheLastTime:{3}, missingVoltages: {4}",
                            _symetryFaultCount, isSymmetric, lastFeedbackState, _wasContactorOnTheLastTime, isAnyVoltageMissing);

                        // _wasContactorOnTheLastTime gives one tick of grace: the first failing
                        // tick only clears it and logs a warning, and the error is raised if the
                        // next tick fails too. From a clean state an asymmetry must last five
                        // ticks (the count reaches 4 on the fourth, clearing the flag, and 5 on
                        // the fifth raises the error), while AllOff needs two ticks in a row.
                        if (_wasContactorOnTheLastTime == true)
                        {
                            if (_symetryFaultCount < 4 && lastFeedbackState != FeedbackStateEnum.AllOff)
                            {
                                _wasContactorOnTheLastTime = true;
                            }                            
                            else
                            {
                                _wasContactorOnTheLastTime = false;
                                _log.Warn("ChargingTimer_Tick: feedback on socket {0} was {1}. If there still won't be feedback on next pass the charging will stop due to error.", Socket.SocketCode, lastFeedbackState);
                            }
                        }
                        else
                        {
                            // A passing tick sets the flag again, so one good tick cancels a
                            // pending warning.
                            if (_symetryFaultCount < 4 && lastFeedbackState != FeedbackStateEnum.AllOff)
                            {
                                _wasContactorOnTheLastTime = true;
                            }
                            else
                            {
                                // AllOff takes priority in the error text. Otherwise the text
                                // lists the asymmetric phases collected above, for example
                                // "Symetry fault on phases: L2".
                                hasErrors = true;

                                if (lastFeedbackState == FeedbackStateEnum.AllOff)
                                    hasErrorsText = "No feedback on all phases";
                                else
                                    hasErrorsText = "Symetry fault on phases: " + symatryFaultStr;

                                eventType = EventType.ContactorFail;    // sporocimo drugi strani, da se je zagodlo
                                _log.Warn("ChargingTimer_Tick: feedback on socket {0} was {1}. Charging stopping due to error...", Socket.SocketCode, lastFeedbackState);
                            }
                        }
                    }
            
                }
                else // the car probably removed its cable.  
                {
                    // Resetting here means faults never build up while the car is not ready.
                    _wasContactorOnTheLastTime = true;
                    _symetryFaultCount = 0;
                }

                #endregion check contactor state

                #region check whether the state of charging has changed to something else in the meantime (host message...)
                // The status is checked again because another thread may have changed it while the
                // checks above ran. Returning here skips the error handling for this tick, and the
                // finally block still clears the processing flag.
                if (ChargingStatus != ChargingStatusEnum.Charging)
                {
                    _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _log.Info("ChargingStatus changed to " + ChargingStatus.ToString() + " in the middle of ChargingTimer_Tick execution. Turning ChargingTimer off.");
                    return;
                }

                // The timer is stopped here without returning, so an error found in this pass is
                // still handled below.
                if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex))   // car has removed its cable ...  
                {
                    _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _log.Info("ChargingTimer_Tick was called, but cable is not in car. Turning ChargingTimer off.");
                }
                
                #endregion whether the state of charging has changed to something else in the meantime (host message...)

                if (hasErrors)
                {
                    #region something is wrong
                    _log.Debug("ChargingTimer_Tick {0}: waiting for lock", this.Socket.SocketCode);
                    // Taking _startStopChargingLock makes this shutdown wait for, and exclude, any
                    // other code holding the same lock.
                    lock (_startStopChargingLock)
                    {
                        _log.Debug("ChargingTimer_Tick {0}: locked", this.Socket.SocketCode);

                        // If this TurnOff fails, the event becomes ContactorDidntTurnOff.
                        // HandleErrorsInCharging then makes its own turn-off attempts and reports
                        // that event type.
                        if (!Contactor.TurnOff(CableLocking.Unlock, "ChargingTimer_Tick: hasErrors=true, event type=" + eventType.ToString()))
                        {
                            eventType = EventType.ContactorDidntTurnOff;
                        }
                        HandleErrorsInCharging(eventType, hasErrorsText);
                    }
                    _log.Debug("ChargingTimer_Tick {0}: freed lock", this.Socket.SocketCode);
                    #endregion something is wrong
                }
            }
            catch (Exception ex) { _log.ErrorException("", ex); }
            finally
            {
                // The flag is cleared under the same lock that guards its check, on every path out
                // of the try, so the next tick can run.
                lock (_isProcessingTickLock)
                    _isProcessingTick = false;
            }
        }

        /// <summary>
        /// Can only lower the limit. It acts only while charging with a session whose last set
        /// current is above maxCurrent: a last set 32 with maxCurrent 16 sets 16, and maxCurrent 40
        /// changes nothing. Exceptions are logged, not thrown.
        /// </summary>
        public void EmergencyLoadBalancing(ushort maxCurrent)
        {
            try
            {
                if (ChargingStatus == ChargingStatusEnum.Charging)
                {
                    if (this.UserSession != null && this.UserSession.LastSetCurrent > maxCurrent)
                        SetMaxCurrent(maxCurrent, "EmergencyLoadBalancing");
                }
            }
            catch (Exception ex) { _log.ErrorException("", ex); }
        }

        /// <summary>
        /// Recalculate target current when socket is used for fast Charging.
        /// </summary>
        public void RecalculateTargetCurrent()
        {
            _log.Debug("#{0} RecalculateTargetCurrent", Socket.SocketCode);

            try
            {
                // Runs the charging schedule tick directly with true, only while charging with a
                // session. Exceptions are logged so a caller on the other spot is not interrupted.
                if (ChargingStatus == ChargingStatusEnum.Charging && this.UserSession != null)
                {
                    ChargingScheduleTimer_Tick(true);
                }
            }
            catch (Exception ex) { _log.ErrorException("", ex); }
        }
        /// <summary>
        /// Asks the sibling spot to recompute its target current through RecalculateTargetCurrent,
        /// and only logs any failure.
        /// </summary>
        private void TriggerRecalculationOnOtherChargingSpot()
        {
            _log.Debug("#{0} TriggerRecalculationOnOtherChargingSpot _chargingSpotIndex={1}", Socket.SocketCode, _chargingSpotIndex);

            int _otherChSpotIdx;
            try
            {
                // Index 0 maps to 1, and any nonzero index maps to 0, so only spots 0 and 1 of
                // Station.Instance._chargingSpots are ever addressed.
                _otherChSpotIdx = (_chargingSpotIndex != 0)?0:1 ;
                _log.Debug("_otherChSpotIdx : {0} ", _otherChSpotIdx);

                Station.Instance._chargingSpots[_otherChSpotIdx].RecalculateTargetCurrent();

            }
            catch (Exception ex) { _log.ErrorException("", ex); }
        }

        /// <summary>
        /// Ends a session after a charging fault. It turns the contactor off, sets the allowed
        /// current to zero, sets HasErrors and shows the not-working screen. It then reports the
        /// event, sends the end-of-charging message, stops the session timers and clears
        /// UserSession.
        /// </summary>
        void HandleErrorsInCharging(EventType eventType, string description)
        {
            string userIdStr = "has been set to NULL";
            string isTempUserIdStr = "none (User Session has been set to NULL)";

            // where gains one letter per stage passed, from "A" up to "ABCDE", so the exception
            // log shows how far the handling got.
            string where = "A";

            if (description == null)
                description = "";
            

            try
            {
                // Prvi je stopanje, potem se morebiten failure.
                bool contactorTurnedOff = false;
                int i = 0;

                // Allows up to three TurnOff attempts: i++ < 3 lets i pass at 0, 1 and 2, and the
                // loop ends after the third failure.
                while (!contactorTurnedOff && i++ < 3)
                {
                    contactorTurnedOff = this.Contactor.TurnOff(CableLocking.Unlock, "HandleErrorsInCharging: "
                        + eventType.ToString() + " " + description);
                }

                // If the contactor stays on, control passes to HandleContactorWelding and nothing
                // below runs. The status, LCD and session are then left to that method.
                if (!contactorTurnedOff)
                {
                    _log.Error("First there were errors in charging, then could not turn contactor off.", false);
                    HandleContactorWelding(EventType.ContactorDidntTurnOff, "");
                    return;
                }
                where += "B";


                // This runs only once the contactor is confirmed off.
                _modbusListener.SetMaximumAllowedCurrent(Socket.SocketCode, 0);    // to je obvezno zaradi FemaleSocker.Charging.cs

                ChargingStatus = ChargingStatusEnum.HasErrors;

                // Both strings keep their defaults when there is no session or no user id, so the
                // log line always has text for them.
                if (this.UserSession != null && this.UserSession.UserId != null)
                    userIdStr = this.UserSession.UserId.Value.ToString();
                if (this.UserSession != null)
                    isTempUserIdStr = this.UserSession.IsTemporaryUserId.ToString();



                where += "C";

                Utils.Error(_log, "Charging ended due to error (event type {0}). User id: {1} IsTemporaryUserId: {2}", eventType, userIdStr, isTempUserIdStr);


                LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, Socket.SocketCode);
                LcdHelper.TurnOnHalfScreenDisplay();
                // The event carries the caller's description, which is an empty string when the
                // caller passed null.
                MonitoringHelper.SendEvent(eventType, this.Socket.SocketCode, description, _chargingStatus);           


                where += "D";
                
                // ChargingEnded is stamped before the end-of-charging message is sent and before
                // the session is dropped, so both can still use it.
                if (this.UserSession != null)
                    this.UserSession.ChargingEnded = DateTime.Now;

                this.SendEndOfChargingMessage("Charging ended due to error. Event type: " + eventType.ToString());
                where += "E";

                // Changing to Timeout.Infinite disables each timer, so no further charging, meter or OCPP sample
                // ticks run for the ended session.
                _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _meterReadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _ocppMeterValueSampleTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // The session is cleared last so that every step above can still read its data.
                this.UserSession = null;

                LcdHelper.TurnOnHalfScreenDisplay(); // vrnemo ga nazaj
            }
            catch (Exception ex) { _log.ErrorException("HandleErrorsInCharging: " + eventType.ToString() + " " + description + "   Path: " + where + " userIdStr: " + userIdStr + " isTempUserIdStr: " + isTempUserIdStr, ex); }
        }

        /// <summary>
        /// Reads the phase voltages, keeps the highest value per phase over up to three reads, and
        /// compares the result with the previous one in _voltageOld to find phases that crossed 100
        /// V. The result goes back into _voltageOld, which ChargingTimer_Tick uses for its symmetry
        /// check.
        /// </summary>
        private void VoltageReadingTimer_Tick(object notUsed)
        {
            // The flag is read before the lock is taken, so an overlapping tick returns with a
            // warning instead of waiting behind the running one.
            if (_isVoltageMeterReadingTimerTickExecuting)
            {
                _log.Warn("VoltageMeterReadingTimer_Tick is already executing. This could be a sign of slow application performance.");
                return;
            }

            lock (_lockVoltageMeterReadingTimerTick)
            {
                _isVoltageMeterReadingTimerTickExecuting = true;

                try
                {
                    #region define the voltages and threshold variables
                    int i, n;

                    // Uses the same phase range as ChargingTimer_Tick: all three phases, or only
                    // the configured phase of a one-phase socket.
                    int metering_start = 0;
                    int metering_end = 2;

                    if (!this.Socket.IsChargingPowerThreePhase)
                    {
                        int soc = this.Socket.SocketCode == "2" ? 1 : 0;     // na ta nacin sem se znebil priloge pri preverjanju napetosti iz DLMS meritve - mora se na boljs ponesti
                        metering_start = ChStatSettings.Current.ChargingSpots[soc].PhaseUsedForOnePhaseCharging - 1;
                        metering_end = metering_start;
                    }

                    string missingVoltages = "";

                    float upperThreshold = 100f;

                    float?[] maxVoltages = new float?[3];
                    maxVoltages[0] = null;
                    maxVoltages[1] = null;
                    maxVoltages[2] = null; // voltages, ki lahko ostanejo "null" cela cikel

                    float?[] v1 = new float?[3];
                    v1[0] = null;
                    v1[1] = null;
                    v1[2] = null;

                    int nr_reads = 3;

                    #endregion define the voltages and threshold variables

                    #region read all voltages and try to fix missind values if needed

                    // Up to three reads, 5 s apart. maxVoltages keeps the highest value seen per phase, so a
                    // single low or failed read does not count as a lost phase. Example: L1 reads
                    // 0, then 229, then 230, and 230 is kept.
                    for (n = 0; n < nr_reads; n++)
                    {
                        // Each read replaces v1, so only maxVoltages carries values from one read
                        // to the next.
                        v1 = MeterReadingManager.ReadVoltageThreePhase(TaskPriority.LowPriority);
                        _log.Debug("ChSpot {0}, voltages: {1}, {2}, {3}", this.Socket.SocketCode, v1[0], v1[1], v1[2]);

                        missingVoltages = "";
                        for (i = metering_start; i <= metering_end; i++)
                        {
                            if (!v1[i].HasValue)
                            {
                                missingVoltages += string.Format("L{0}, ", i + 1);
                                continue;
                            }

                            if (v1[i] < upperThreshold && v1[i].HasValue)
                                _log.Warn("ChSpot {0}, low voltage L{1} (step {2}): {3}", this.Socket.SocketCode, i + 1, n, v1[i]);

                            // A phase with no maximum yet always takes the new value. Otherwise
                            // only a higher reading replaces the maximum.
                            if (maxVoltages[i] != null && v1[i] <= maxVoltages[i])
                                continue;

                            maxVoltages[i] = v1[i];
                        }

                        // The last read ends the loop without the 5 s wait.
                        if (n == (nr_reads - 1))
                        {
                            break;
                        }

                        // The loop can end early only when this read returned every checked phase.
                        // Otherwise it waits and reads again.
                        if (missingVoltages == "")
                        {
                            #region check napetosti
                            // noneBelowThreshold stays true only when no checked phase is below 100 V,
                            // and in that case the remaining reads are skipped.
                            bool noneBelowThreshold = true;
                            for (i = metering_start; i <= metering_end; i++)
                            {
                                if (maxVoltages[i] < upperThreshold)
                                {
                                    noneBelowThreshold = false;
                                }
                            }

                            if (noneBelowThreshold)
                            {
                                break;
                            }
                            #endregion check napetosti
                        }

                        // In the worst case the tick spends about 10 s sleeping plus three meter
                        // reads, and it holds the lock the whole time.
                        Thread.Sleep(5000);
                    }

                    // From here v1 refers to the maxVoltages array, so a phase that was never read
                    // stays null.
                    v1 = maxVoltages;                                 // na zadnji znani vrednosti napetosti, tudi ce se kje kaksne niso uspele prebrati

                    for (i = metering_start; i <= metering_end; i++)
                        if (v1[i] < upperThreshold && v1[i].HasValue)
                            _log.Warn("ChSpot {0}, low voltage L{1} (after 3 reads): {2}", this.Socket.SocketCode, i + 1, v1[i]);

                    // _haveVoltagesOnPhases is filled only on the first completed reading. Bit i
                    // is set when phase i read above 100 V, so 230, 0, 231 gives 0b101. It covers
                    // all three phases, not just the checked range.
                    if (!_voltagesRead)
                    {
                        for (i = 0; i < 3; i++)
                        {
                            if (v1[i].HasValue && v1[i].Value > 100.0)
                                this._haveVoltagesOnPhases |= (byte)(1 << i);
                        }

                        _voltagesRead = true;
                    }

                    // missingVoltages reflects only the last read, so a phase missing earlier but
                    // read later does not stop processing. When a phase is still missing, the
                    // maxima are saved and the phase-loss check is skipped for this tick.
                    if (missingVoltages != "")
                    {
                        missingVoltages = missingVoltages.Substring(0, missingVoltages.Length - 2);
                        _log.Error("Could not read voltages {0} on ChSpot {1}", missingVoltages, Socket.SocketCode);
                        this._voltageOld = v1;   // trenutne vrednosti se vedno zapisemo kot pretekle
                        // Returning inside the try still runs the finally block, which clears the
                        // executing flag.
                        return;
                    }

                    #endregion read all voltages and try to fix missind values if needed

                    #region check if any phase was lost or regained

                    bool anyPWasFound = false;
                    for (i = metering_start; i <= metering_end; i++)
                    {
                        // A phase counts as changed when it goes from above 100 V to 100 V or
                        // less, or the reverse, and both readings exist. Example: old 230 and new
                        // 5 is a loss, and old 0 and new 230 is a regain.
                        if (this._voltageOld[i] > upperThreshold && this._voltageOld[i].HasValue && v1[i] <= upperThreshold && v1[i].HasValue)
                        {
                            anyPWasFound = true;
                            break;
                        }

                        if ((this._voltageOld[i] <= upperThreshold && this._voltageOld[i].HasValue && v1[i] > upperThreshold && v1[i].HasValue))
                        {
                            anyPWasFound = true;
                            break;
                        }
                    }

                    bool errorOnSocket = false;

                    if (anyPWasFound)                                  // ce ni bilo teh zveckov ne rabimo naprej izpolnjevati
                    {
                        string phasesLost = "";
                        string phasesRegained = "";

                        // This full pass lists every lost and regained phase, because the
                        // detection loop above stops at the first change.
                        for (i = metering_start; i <= metering_end; i++)
                        {
                            if (v1[i] <= upperThreshold && v1[i].HasValue && this._voltageOld[i] > upperThreshold && this._voltageOld[i].HasValue)
                            {
                                phasesLost += string.Format("L{0}, ", i + 1);
                            }

                            if (v1[i] > upperThreshold && v1[i].HasValue && this._voltageOld[i] <= upperThreshold && this._voltageOld[i].HasValue)
                            {
                                phasesRegained += string.Format("L{0}, ", i + 1);
                            }
                        }

                        if (phasesLost.Length > 0)
                        {
                            phasesLost = phasesLost.Substring(0, phasesLost.Length - 2);
                        }

                        if (phasesRegained.Length > 0)
                        {
                            phasesRegained = phasesRegained.Substring(0, phasesRegained.Length - 2);
                        }

                        // Only the spot's configured one-phase charging phase sets errorOnSocket,
                        // even on a three-phase socket. Losing any other phase is reported but
                        // does not stop charging.
                        int spotIdx = this.Socket.SocketCode == "2" ? 1 : 0;
                        int usedPhase = ChStatSettings.Current.ChargingSpots[spotIdx].PhaseUsedForOnePhaseCharging - 1;
                        if (v1[usedPhase] <= upperThreshold && v1[usedPhase].HasValue && this._voltageOld[usedPhase] > upperThreshold && this._voltageOld[usedPhase].HasValue)
                        {
                            errorOnSocket = true;
                        }

                        PowerSupplyPhaseHandle(errorOnSocket, phasesLost, phasesRegained);
                    }

                    #endregion check if any phase was lost or regained

                    // The reading is saved even when nothing changed, so the next tick compares
                    // against it.
                    this._voltageOld = v1;   // trenutne vrednosti se vedno zapisemo
                }
                catch (Exception ex) { _log.ErrorException("", ex); }
                finally
                {
                    _isVoltageMeterReadingTimerTickExecuting = false;
                }
            }
        }

        /// <summary>
        /// Sends lost and regained phases as separate monitoring events. Only when errorOnSocket is
        /// set does it stop a charging or waiting session, mark the spot HasErrors and drop the
        /// session.
        /// </summary>
        private void PowerSupplyPhaseHandle(bool errorOnSocket, string phasesLost, string phasesRegained)
        {
            if(phasesLost != "")
                MonitoringHelper.SendEvent(EventType.PowerSupplyPhaseLost, Socket.SocketCode, "Phases lost: " + phasesLost, this._chargingStatus);

            if (phasesRegained != "")
                MonitoringHelper.SendEvent(EventType.PowerSupplyPhaseRegained, Socket.SocketCode, "Phases regained: " + phasesRegained, this._chargingStatus);

            if (errorOnSocket == false)
            {
                return;
            }

            if (ChargingStatus == ChargingStatusEnum.Charging
                || ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
            {
                StopCharging(true, EventType.PowerSupplyPhaseLost,
                        "Phases lost: " + phasesLost, true);
            }

            // These lines run whatever the status was before, so a phase loss on an idle spot also
            // sets HasErrors and clears UserSession.
            ChargingStatus = ChargingStatusEnum.HasErrors;
            LcdHelper.TurnOnHalfScreenDisplay();
            UserSession = null;
        }
    }
}
