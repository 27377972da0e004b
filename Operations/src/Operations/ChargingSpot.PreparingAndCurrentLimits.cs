/*
 * Takes a socket from an authorised user session to live charging, and keeps the charging current
 * and contactor consistent with later events. PrepareForCharging_Mennekes checks the socket state
 * and works out the allowed current as the smallest of several limits: station, cable,
 * power-management plan and digital input. It writes that current to the socket controller over
 * Modbus, arms the schedule timer and closes the contactor. It then either starts charging at once
 * or leaves the socket waiting for the car-ready flag. Modbus callbacks react to phase changes,
 * input-limit changes, IEC resets and car-ready changes by recomputing the current, stopping,
 * resuming or restarting preparation. _isWaitingForCarReady and _isCarReady are shared under
 * _carReadyLock, and _emergencyAbort is polled between the long steps of preparation.
 */
#region Using directives

using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;


using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.IEC15118;


#endregion

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// What socket is about, what is happening with it, who is using it
    /// </summary>
    internal partial class ChargingSpot : IDisposable
    {
        // prepare for charging e-maxova concept
        public void PrepareForCharging_Mennekes()
        {
            // Serialises preparation with every other block that takes _startStopChargingLock, so
            // two preparations for this socket cannot interleave.
            lock (_startStopChargingLock)
            {
                // Marks the start in the shared stopwatch history so the duration of preparation
                // can be traced alongside other timed events.
                StopwatchHistoryProvider.GetStopwatch().AddEvent("Socket #" + Socket.SocketCode + " PrepareForCharging_Mennekes started");

                try
                {
                    // The resume flag is read and cleared in one step, so it affects only this
                    // preparation. It decides which log line is written and the value of
                    // UserSession.IsResumed.
                    bool resumeCharging = HasChargingSessionToResume;
                    HasChargingSessionToResume = false;
                    _log.Debug("Socket {0} PrepareForCharging_Mennekes resumeCharging: {1}", Socket.SocketCode, resumeCharging);

                    // Socket events are ignored for the whole preparation. The finally block turns
                    // them back on only when no emergency abort happened, so an aborted run leaves
                    // them ignored.
                    _isIgnoringSocketEvents = true;

                    // Shows a checking-state message right away, because the Modbus steps below
                    // can block for several seconds.
                    LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_CheckingSocketStatePleaseWait);

                    // user session should already be created (using RFID or OCPP)
                    if (UserSession == null)
                    {
                        _log.Error("Socket {0} UserSession is null", Socket.SocketCode);
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_PleaseWait);

                        MonitoringHelper.SendEvent(EventType.Hardware_Error_Undefined_1, Socket.SocketCode,
                            "Method PrepareForCharging_Mennekes: UserSession was null.", _chargingStatus);

                        // restart the device to flush any remaining hardware communication errors, if the device is not restarted by the next command,
                        // we have hard locked the whole operations component, but that shouldn't happen.
                        Station.Instance.RestartDevice(true, "Method PrepareForCharging_Mennekes: UserSession was null.");
                    }

                    // we shouldn't be here aktually, if charging point was out of order or starting up
                    // but the stations managers should prevent us from entering this scenario...

                    if (ChargingStatus == ChargingStatusEnum.OutOfOrder || ChargingStatus == ChargingStatusEnum.StartingUp)
                    {
                        // if execution wasn't stopped with return statement we would still have at the and of
                        // this method InvalidOperationException, because state was OutOfOrder and UserSession was not null
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, Socket.SocketCode);
                        // The half-screen display is turned on before returning, the same as on
                        // the other early exits that leave the socket idle.
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;			// must be here!
                    }

                    // we shouldn't be here aktually, if charging point was not in status NotCharging
                    // but the station managers should prevent us from entering this scenario...

                    if (ChargingStatus != ChargingStatusEnum.NotCharging)
                    {
                        // Any state other than NotCharging, such as an active or stopped session,
                        // is treated as a hardware fault and the device is asked to restart.
                        _log.Error("Socket {0} _status should be NotCharging, but was: {1}", Socket.SocketCode, ChargingStatus);
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_StationNotWorking);

                        MonitoringHelper.SendEvent(EventType.Hardware_Error_Undefined_1, Socket.SocketCode,
                            "Metoda PrepareForCharging_Mennekes: polnilno mesto (vtičnica) je v neveljavnem stanju (" +
                            ChargingStatus + ").", _chargingStatus);

                        // restart the device to flush any remaining hardware communication errors, if the device is not restarted by the next command,
                        // we have hard locked the whole operations component, but that shouldn't happen.
                        Station.Instance.RestartDevice(true, "Method PrepareForCharging_Mennekes: polnilno mesto (vtičnica) je v neveljavnem stanju (" +
                        ChargingStatus + ").");
                    }

                    if (resumeCharging)
                    {
                        Utils.Info(_log, "Socket {0}: resume charging session #{1} IsTemporaryChargingId: {2}. User id: {3} IsTemporaryUserId: {4}",
                            Socket.SocketCode, UserSession.ChargingId.ToString(), UserSession.IsTemporaryChargingId,
                            UserSession.UserId, UserSession.IsTemporaryUserId);
                    }
                    else
                    {
                        Utils.Info(_log, "Socket {0}: start new charging session. User id: {1} IsTemporaryUserId: {2}", Socket.SocketCode,
                            UserSession.UserId, UserSession.IsTemporaryUserId);
                    }

                    // Records on the session whether it continues an earlier charging session or
                    // starts a new one, using the flag read at the top.
                    UserSession.IsResumed = resumeCharging;
                    // Remove reservation for General reservations. Do nothing for specific reservations
                    RemoveReservation(UserSession.Reservation); // Reservation can be null (ok)
                    // The reservation list is saved after RemoveReservation, so the stored list
                    // matches the in-memory one even when no reservation was removed.
                    Station.Instance.SaveReservationList();
                    // _emergencyAbort is checked between the slow steps. Returning here skips the
                    // rest, and the finally block then does no cleanup either.
                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging_Mennekes aborted.");
                        return;
                    }

                    // reset
                    _failedMeterReads = 0;
                    _failedCurrentReads = 0;

                    // The status changes before the limits are computed. Every refusal path below
                    // sets it back to NotCharging and clears the session.
                    ChargingStatus = ChargingStatusEnum.WaitingForCarReady;

                    // The cable maximum is filled in from the station's per-spot maximum for the
                    // car's phases. GetMaximumAllowedCurrent then reads it through
                    // MaxCableCurrent.Value.
                    UserSession.MaxCableCurrent = (short)Station.Instance.GetMaxChSpotCurrent(_chargingSpotIndex, UserSession.CarPhases);

                    ChargingSpot.MaximumCurrentSettings targetSettings = GetMaximumAllowedCurrent();

                    // Example: with a minimum of 6 A and a plan allowing 4 A, charging is refused.
                    // A power-limit event is sent that says whether a service-provider plan was in
                    // effect, and the session is dropped.
                    if (targetSettings.MaxCurrent < MinChSpotCurrent)
                    {
                        ChargingStatus = ChargingStatusEnum.NotCharging;

                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_ChargingNotPossiblePowerLimit);

                        string message = string.Format("Max charging current ({0} A) < Min current ({1} A). DSM plan ", targetSettings.MaxCurrent,
                            MinChSpotCurrent);
                        if (targetSettings.PowerManagementType == PowerManagementTypeEnum.ServiceProviderPlan)
                            message += "is in effect";
                        else
                            message += "is not used";

                        MonitoringHelper.SendEvent(EventType.CouldNotStartChargingDueToPowerLimit, Socket.SocketCode,
                           message, _chargingStatus);

                        this.UserSession = null;

                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging_Mennekes aborted.");
                        return;
                    }

                    // Because targetSettings.MaxCurrent is at least the minimum here,
                    // SetMaxCurrent really writes the register. It does not take the zero
                    // shortcut.
                    bool success = SetMaxCurrent(targetSettings.MaxCurrent, "PrepareForCharging_Mennekes");
                    if (!success)
                    {
                        // If the register write fails after its retries, the socket goes back to
                        // idle and the user is asked to try again.
                        ChargingStatus = ChargingStatusEnum.NotCharging;
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketErrorTryAgain, Socket.SocketCode);

                        MonitoringHelper.SendEvent(EventType.CouldNotSetMaximumCurrent, Socket.SocketCode,
                           "Modbus PresetSingleRegister failed.", _chargingStatus);

                        this.UserSession = null;

                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }

                    // check/advance the charging schedule next time in 'timeTillNextCheck' time
                    _chargingScheduleTimer.Change((int)(targetSettings.TimeTillNextCheck.TotalMilliseconds), Timeout.Infinite);

                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging_Mennekes aborted.");
                        return;
                    }

                    // The cable must be in the car before the contactor is closed. Otherwise the
                    // contactor is turned off with the cable unlocked, and the session ends.
                    if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                    {
                        Contactor.TurnOff(CableLocking.Unlock, "PrepareForCharging_Mennekes: cable isn't plugged in");
                        ChargingStatus = ChargingStatusEnum.NotCharging;
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_PlugCableInSocketX, Socket.SocketCode);
                        this.UserSession = null;
                        return;
                    }

                    // For GW3 meter communication, the meter manager's record of phases used by
                    // the car is reset, so the new session does not inherit the previous car's
                    // phases.
                    if (_meterCommunicationType == MeterCommunicationType.GW3)
                    {
                        (MeterReadingManager as DlmsMeterReadingManager).ResetCarActualPhasesUsed();
                    }

                    // The cable is locked only when the socket requires authentication, so an open
                    // socket leaves the cable free to be pulled.
                    var lockType = (_requiresAuthentication) ?
                        CableLocking.Lock :
                        CableLocking.Unlock;

                    // The contactor is switched on before car-ready is checked.
                    // StartCharging_Mennekes may then be called straight away.
                    TryTurningContactorOn(2, lockType, "PrepareForCharging_Mennekes");

                    // Samples car-ready from the Modbus listener. A change after this sample is
                    // covered by the locked re-read below.
                    bool carReady = _modbusListener.GetCarReady(_chargingSpotIndex);

                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging_Mennekes aborted.");
                        return;
                    }

                    if (carReady)
                        StartCharging_Mennekes();
                    else
                    {
                        LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_WaitingForCarReady);
                        LcdHelper.TurnOnHalfScreenDisplay();

                        // CarReadyFlagChanged takes the same lock. A flag change either sees
                        // _isWaitingForCarReady already true and starts charging itself, or came
                        // earlier and is picked up by the re-read of _isCarReady.
                        lock (_carReadyLock)
                        {
                            _isWaitingForCarReady = true;
                            _log.Debug("Socket {0} _isWaitingForCarReady = true PrepareForCharging", Socket.SocketCode);
                            // A car that got ready since the sample above was reported while the
                            // flag was still false, so CarReadyFlagChanged did not start charging.
                            carReady = _isCarReady;
                        }
                        if (carReady)
                            StartCharging_Mennekes();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during preparation takes the socket out of order, sends an
                    // end-of-charging message, drops the session and stops waiting for car-ready.
                    _log.ErrorException("Charging spot " + Socket.SocketCode + " has errors.", ex);
                    ChargingStatus = ChargingStatusEnum.OutOfOrder;
                    LcdHelper.WriteFullScreen(CurrentLanguage.CultureName, CurrentLanguage.FullLcd_SocketNotWorking, Socket.SocketCode);
                    LcdHelper.TurnOnHalfScreenDisplay();
                    SendEndOfChargingMessage("Charging spot " + Socket.SocketCode + " has errors.");
                    UserSession = null;
                    _isWaitingForCarReady = false;
                    _log.Debug("Socket {0} _isWaitingForCarReady = false PrepareForCharging exception", Socket.SocketCode);
                }
                finally
                {
                    try
                    {
                        // The finally block decides the socket's resting state after a normal
                        // return or an exception. Nothing here runs after an emergency abort.
                        if (!_emergencyAbort)
                        {
                            _isIgnoringSocketEvents = false;

                            // The cable is checked again because it may have been pulled while
                            // preparation was running. The socket is then reset whatever branch
                            // was taken above.
                            if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                            {
                                // needed to prevent endless loop in CarPluggedOut in Station.cs
                                _isWaitingForCarReady = false;
                                
                                Contactor.TurnOff(CableLocking.Unlock, "Cable was not plugged in during PrepareForCharging_Mennekes");
                                // A socket found out of order or with errors keeps that status.
                                if (ChargingStatus != ChargingStatusEnum.OutOfOrder && ChargingStatus != ChargingStatusEnum.HasErrors)
                                    ChargingStatus = ChargingStatusEnum.NotCharging;
                                this.UserSession = null;

                                LcdHelper.TurnOnHalfScreenDisplay();
                            }
                            else
                            {
                                // While waiting for car-ready the display is left showing the
                                // waiting message. Otherwise the half screen is restored and
                                // reporting is triggered so the new state is sent.
                                if (_isWaitingForCarReady)
                                {
                                    Utils.Debug(_log, "Socket {0} Waiting for CarReady event", Socket.SocketCode);
                                }
                                else
                                {
                                    LcdHelper.TurnOnHalfScreenDisplay();
                                    Station.Instance.TriggerReportingTimer();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in this cleanup is only logged, so it cannot replace the
                        // one already handled by the catch block.
                        _log.ErrorException("Exception within finally clause!", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Computed lazily through GetPowerManagementTargetCurrent. That method also overwrites the
        /// cached value on every call, so this returns the type found by the most recent current
        /// calculation.
        /// </summary>
        public PowerManagementTypeEnum ActivePowerManagementType
        {
            get
            {
                if (_activePowerManagementType == null)
                {
                    ChargingSpot.MaximumCurrentSettings targetSettings = GetPowerManagementTargetCurrent();
                    _activePowerManagementType = targetSettings.PowerManagementType;
                }

                return _activePowerManagementType.Value;
            }
        }

        /// <summary>
        /// Builds the power-management limit with a default of 0 A and the default check interval.
        /// Types other than the two handled here keep 0 A.
        /// </summary>
        private ChargingSpot.MaximumCurrentSettings GetPowerManagementTargetCurrent()
        {
            var result = new ChargingSpot.MaximumCurrentSettings();
            result.MaxCurrent = 0;
            result.TimeTillNextCheck = DefaultChargingScheduleInterval;

            result.PowerManagementType = ChStatSettings.Current.PowerManagementType;

            short chSpotMaxPlannedCurrent = 0;

            try
            {
                // A service-provider plan uses the DSM schedule active now. Without one, it falls
                // back to the socket's configured maximum.
                if (result.PowerManagementType == PowerManagementTypeEnum.ServiceProviderPlan)
                {
                    DsmSchedule schedule = _dsmScheduleManager.GetActiveSchedule(DateTime.Now);
                    result.DsmSchedule = schedule;

                    if (schedule == null)
                    {
                        result.PowerManagementType = PowerManagementTypeEnum.LimitedWithMaxPower;
                    }
                    else
                    {
                        float plannedPower = schedule.GetPlannedPower(DateTime.Now);
                        // Planned power is converted to amperes using the grid voltage. The last
                        // argument is true unless the spot uses a one-phase meter. The result is
                        // truncated to short.
                        chSpotMaxPlannedCurrent =
                            (short)Utils.KWhToAmpers(
                            plannedPower,
                            Const.GridVoltage,
                            !ChStatSettings.Current.ChargingSpots[_chargingSpotIndex].UseOnePhaseMeter);
                        // With a schedule, the next check falls at the end of the current time
                        // slot rather than after the default interval.
                        result.TimeTillNextCheck = schedule.GetRemainingTimeInTimeSlot(DateTime.Now);
                    }
                }

                // This is a separate if, not an else, so the fallback for a missing schedule is
                // handled here as well.
                if (result.PowerManagementType == PowerManagementTypeEnum.LimitedWithMaxPower)
                {
                    chSpotMaxPlannedCurrent = (short)ChStatSettings.Current.ChargingSpots[_chargingSpotIndex].CustomMaxCurrentForSocket;
                }
            }
            catch (Exception ex)
            {
                Utils.Error(_log, "Error while getting max current for " + result.PowerManagementType + ": " + ex.ToString());
                // On any error the plan falls back to LimitedWithMaxPower with 0 A. Preparation
                // then refuses to charge because 0 is below the minimum current.
                result.PowerManagementType = PowerManagementTypeEnum.LimitedWithMaxPower;
                chSpotMaxPlannedCurrent = 0;
            }
            finally
            {
                // Runs on both the normal and the error path. It stores the final type for
                // ActivePowerManagementType and converts the short result to ushort.
                _activePowerManagementType = result.PowerManagementType;
                result.MaxCurrent = (ushort)chSpotMaxPlannedCurrent;
            }

            return result;
        }

        /// <summary>
        /// Read from settings once and then cached, so a later settings change does not affect it
        /// for this instance.
        /// </summary>
        public ushort MinChSpotCurrent
        {
            get
            {
                if (_minChSpotCurrent == null)
                    _minChSpotCurrent = (ushort)ChStatSettings.Current.ChargingSpots[_chargingSpotIndex].GetMinChargingCurrent();

                return _minChSpotCurrent.Value;
            }
        }

        /// <summary>
        /// Needs a non-null UserSession with MaxCableCurrent set. The result combines the plan's
        /// type, schedule and check interval with a current capped by every other limit.
        /// </summary>
        private ChargingSpot.MaximumCurrentSettings GetMaximumAllowedCurrent()
        {
            // This value is already the source of MaxCableCurrent during preparation. Here it is
            // read again for the current phases.
            int chSpotCurrent = Station.Instance.GetMaxChSpotCurrent(_chargingSpotIndex, UserSession.CarPhases);

            string message = "Soc" + Socket.SocketCode
                  + " Cable max: " + UserSession.MaxCableCurrent
                  + "\r\n Charging spot max: " + chSpotCurrent
                  + "\r\n Charging spot min: " + MinChSpotCurrent;

            ChargingSpot.MaximumCurrentSettings targetSettings = GetPowerManagementTargetCurrent();

            message += "\r\n ActivePlan: " + targetSettings.PowerManagementType
                  + "\r\n Max planned current: " + targetSettings.MaxCurrent;

            if (targetSettings.DsmSchedule == null)
                message += "\r\n No DsmSchedule";
            else
                message += "\r\n DsmSchedule ID " + targetSettings.DsmSchedule.Id;

            // Example: hardcoded 32 A, spot 32 A, cable 20 A and plan 16 A give 16 A. A plan of 0
            // A always gives 0.
            ushort targetCurrent = (ushort)Min(Const.HardcodedMaxCurrent, chSpotCurrent, UserSession.MaxCableCurrent.Value, targetSettings.MaxCurrent);

            DigitalIOParameters digitalIO = ChStatSettings.Current.DigitalIO;
            if (digitalIO.DecreasePower)
            {
                // Selects the configured input's bit mask and tests it against the latest digital
                // I/O values read by the listener.
                byte inputValue = (byte)((digitalIO.DecreasePowerInput1 ? ModbusListener.Input1 : ModbusListener.Input2) & ModbusListener.DigitalIOValues);

                // The limit applies when the input is set and configured normally-off, or clear
                // and configured normally-on. For example, input clear with
                // DecreasePowerNormallyOff false limits the current.
                if (inputValue > 0 && digitalIO.DecreasePowerNormallyOff || inputValue == 0 && !digitalIO.DecreasePowerNormallyOff)
                {
                    targetCurrent = (ushort)Min(targetCurrent, ChStatSettings.Current.LimitedMaxCurrent);
                    _log.Info("Current is limited to {0} due to external digital input.", targetCurrent);
                }
            }

            targetSettings.MaxCurrent = targetCurrent;
            message += "\r\n GetMaximumAllowedCurrent will return: " + targetSettings.MaxCurrent;

            Utils.Debug(_log, message);

            // Only warns here. Callers decide whether a current below the minimum stops charging.
            if (targetSettings.MaxCurrent < MinChSpotCurrent)
                _log.Warn("targetSettings.MaxCurrent too small:" + targetSettings.MaxCurrent);


            return targetSettings;
        }

        /// <summary>
        /// Needs at least one value: values[0] throws on an empty call. The short and ushort
        /// arguments widen to int.
        /// </summary>
        private int Min(params int[] values)
        {
            int current = values[0];

            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] < current)
                    current = values[i];
            }

            return current;
        }

        /// <summary>
        /// Sets max current on Cs.
        /// </summary>
        /// <param name="maxCurrent">New max current. In [A].</param>
        /// <returns>True if max current was succesfully set on Cs via modbus.</returns>
        private bool SetMaxCurrent(ushort maxCurrent, string caller)
        {
            // Example: with a 6 A minimum, a request of 5 A becomes 0. Zero is never written over
            // Modbus and is reported as success.
            if (maxCurrent < MinChSpotCurrent)
            {
                maxCurrent = 0;
                _log.Warn("maxCurrent was smaller than MinChargingCurrentA, so we changed it to 0");
            }

            Utils.Info(_log, "#{0} SetMaxCurrent to {1}A called by {2}",
                    Socket.SocketCode, maxCurrent, caller );

            bool success = false;

            if (maxCurrent == 0)
                success = true;
            else
            {
                // Up to three register writes with a 3 s sleep after each failure, including the
                // last. A fully failed call therefore blocks for about 9 s plus the Modbus time.
                for (int i = 0; i < 3; i++)
                {
                    success = _modbus.PresetSingleRegister(_modbusSlaveNr, _maxCurrentRegister, maxCurrent);

                    if (success)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(3000);
                }
            }

            // The listener's record and the last-set value and time change only after a confirmed
            // write or a zero request.
            if (success)
            {
                _modbusListener.SetMaximumAllowedCurrent(Socket.SocketCode, maxCurrent);
                LastSetMaxCurrent = maxCurrent;
                LastSetMaxCurrentTimestamp = DateTime.Now;
            }

            // The session's last current is updated even when the write failed, so it records the
            // requested value, not the confirmed one.
            if (UserSession != null)
                UserSession.LastSetCurrent = maxCurrent;

            return success;
        }


        #region IEC and DSM


        /// <summary>
        /// The new value arrives boxed and is cast straight to CarPhasesEnum. A different boxed
        /// type would throw here.
        /// </summary>
        [ModbusCallback(ReadFirstValue = true)]
        public void SetSinglePhaseCurrent(object objNewValue)
        {
            var newValue = (CarPhasesEnum)objNewValue;
            // The phases also change while the spot holds no session, e.g. on the first value read.
            UserSession us = UserSession;
            // UserSession is read once into a local, so the null check and the assignment use the
            // same session object.
            if (us != null)
                us.CarPhases = newValue;

            // The target current is recalculated whether or not a session exists.
            RecalculateTargetCurrent();
        }

        [ModbusCallback(ReadFirstValue = false)]
        public void SetCurrentOnInputLimit(object objNewValue)
        {
            // If the configured limited current is below the supported minimum, charging cannot
            // continue under the limit, so it is stopped instead of being lowered.
            if (ChStatSettings.Current.LimitedMaxCurrent < MinSupportedCurrentSetting)
            {
                // Active or paused sessions and sessions still waiting for car-ready are stopped
                // with different first arguments. In other states nothing happens.
                if (ChargingStatus == ChargingStatusEnum.Charging ||
                    ChargingStatus == ChargingStatusEnum.ChargingPaused)
                {
                    StopCharging(
                            true,
                            null,
                            null,
                            false
                            );
                }
                else if (ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
                {
                    StopCharging(
                            false,
                            null,
                            null,
                            false
                            );
                }
            }
            else
            {
                RecalculateTargetCurrent();
            }
        }

        #endregion

        #region DSM

        [ModbusCallback(ReadFirstValue = true)]
        public void HandleIecReset(object objNewValue)
        {
            // Parameters of any other type are logged and ignored.
            ModbusListener.IecResetParameters resetParameters = objNewValue as ModbusListener.IecResetParameters;

            if (resetParameters == null)
            {
                _log.Error("Uknown type of IecReset parameters: " + objNewValue.GetType().FullName);
                return;
            }

            // Each flag is tested by masking the CarReadyFlag bit out of the controller flags
            // captured before and after the reset.
            bool wasCarReadyOn = (resetParameters.FlagsBeforeReset & ModbusListener.CarReadyFlag) == ModbusListener.CarReadyFlag;
            bool isCarReadyOn = (resetParameters.FlagsAfterReset & ModbusListener.CarReadyFlag) == ModbusListener.CarReadyFlag;

            _log.Info("IEC Reconnected. Socket {0}: wasCarReadyOnBefore={1}, isCarReadyOnNow={2}",
                Socket.SocketCode, wasCarReadyOn, isCarReadyOn);

            // Action is taken only when car-ready was lost across the reset. Every other
            // combination is just logged.
            if (wasCarReadyOn == true && isCarReadyOn == false)
            {
                if (_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                {
                    var currentChargingStatus = ChargingStatus;

                    switch (currentChargingStatus)
                    {
                        // An idle or stopped socket is prepared again from the start, so the
                        // contactor and current are set up anew.
                        case ChargingStatusEnum.NotCharging:
                        case ChargingStatusEnum.StoppedCharging:
                            _log.Info("IEC reconnected. Socket {0}: CarReady was on before we lost connection, Charging Status = {1} trying to get CarReady again by invoking PrepareForCharging_Mennekes...", Socket.SocketCode, currentChargingStatus);
                            PrepareForCharging_Mennekes();
                            break;

                        // A session that was running, paused or waiting is resumed with a freshly
                        // computed current.
                        case ChargingStatusEnum.Charging:
                        case ChargingStatusEnum.WaitingForCarReady:
                        case ChargingStatusEnum.ChargingPaused:
                            _log.Info("IEC reconnected. Socket {0}: CarReady was on before we lost connection, Charging Status = {1} trying to get CarReady again by invoking ResumeCharging...", Socket.SocketCode, currentChargingStatus);
                            ResumeCharging(GetMaximumAllowedCurrent());
                            break;

                        // Out-of-order and starting-up sockets cannot resume. Any status not
                        // listed falls through the switch without action.
                        case ChargingStatusEnum.OutOfOrder:
                        case ChargingStatusEnum.StartingUp:
                            _log.Info("IEC reconnected. Socket {0}: CarReady was on before we lost connection, but now Charging Status = {1} so we can't resume charging.", Socket.SocketCode, currentChargingStatus);
                            break;
                    }
                }
                else
                {
                    _log.Info("IEC reconnected after a long communication pause or slave reset. Socket {0} cable is not plugged in car so we won't try to resume charging.",
                        Socket.SocketCode);

                    // we've been in charging state earlier (e.g. with Car #1)
                    // but now the car was unplugged, so set socket to normal not charging state
                    this.ChargingStatus = ChargingStatusEnum.NotCharging;
                }
            }
        }

        [ModbusCallback(ReadFirstValue = false)]
        public void CarReadyFlagChanged(object objNewValue)
        {
            bool startCharging = false;

            try
            {
                string debugMsg;
                // Only the flag updates are done under _carReadyLock. Starting or resuming runs
                // after the lock is released, so the lock is not held during long Modbus work.
                lock (_carReadyLock)
                {
                    // Only bool values change the flag. Any other type is ignored without logging.
                    if (objNewValue.GetType() == typeof(bool))
                    {
                        _isCarReady = (bool)objNewValue;

                        debugMsg = "#" + Socket.SocketCode + " CarReadyFlagChanged(" + _isCarReady + ")";
                        ExtraLoggingUtility.Instance.Write(debugMsg);
                        _log.Debug(debugMsg);

                        if (_isCarReady)
                        {
                            // When the car becomes ready, the pending contactor check is cancelled
                            // and its timer stopped, because feedback is then expected.
                            _isCheckContactorEnabled = false;
                            _checkContactorTimer.Change(Timeout.Infinite, Timeout.Infinite);

                            if (_isWaitingForCarReady)
                                startCharging = true;
                        }

                        // Losing car-ready while charging or paused arms a one-shot contactor
                        // check 3 s later. The check fires only if feedback remains on.
                        if (!_isCarReady &&
                            (ChargingStatus == ChargingStatusEnum.Charging ||
                             ChargingStatus == ChargingStatusEnum.ChargingPaused))
                        {
                            _checkContactorTimer.Change(3000, Timeout.Infinite);
                            _isCheckContactorEnabled = true;
                            _contactorCheckCausedByCarReady = true;
                        }
                    }
                }

                if (startCharging)
                {
                    // A paused session is resumed with a fresh current. Any other waiting state
                    // starts charging from the beginning.
                    if (ChargingStatus == ChargingStatusEnum.ChargingPaused)
                        ResumeCharging(GetMaximumAllowedCurrent());
                    else
                        StartCharging_Mennekes();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so a failure here does not propagate out of the
                // callback.
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Used for testing only
        /// </summary>
        public void TestResumeCharging()
        {
            _log.Info("TestResumeCharging...");
            ResumeCharging(GetMaximumAllowedCurrent());
            _log.Info("TestResumeCharging completed");
        }

        private void CheckContactorTimer_Tick(object state)
        {
            // Ticks that overlap a running check return at once instead of queuing on the lock.
            if (_isCheckContactorRunning)
                return;

            lock (_checkContactorLock)
            {
                try
                {
                    _isCheckContactorRunning = true;

                    FeedbackStateEnum feedbackState;
                    // If the feedback read fails, the last state stored by the socket controller
                    // is used. Any state other than AllOff counts as current flowing.
                    bool feedbackReadSuccessful = Contactor.CheckFeedbackState("CheckContactorTimer_Tick", out feedbackState);
                    bool contactorSharesCurrent;

                    if (feedbackReadSuccessful)
                    {
                        contactorSharesCurrent = (feedbackState != FeedbackStateEnum.AllOff);
                    }
                    else
                    {
                        _log.Warn("Feedback read was not successful. Using last read feedback state.");
                        contactorSharesCurrent = (_socketControllerStates.FeedbackState != FeedbackStateEnum.AllOff);
                    }

                    // Car-ready is read live from the listener rather than from _isCarReady, so a
                    // car that became ready again during the 3 s delay does not trigger the error.
                    if (_isCheckContactorEnabled && !_modbusListener.GetCarReady(_chargingSpotIndex) &&
                        (ChargingStatus == ChargingStatusEnum.Charging || ChargingStatus == ChargingStatusEnum.ChargingPaused)
                        && contactorSharesCurrent)
                    {
                        string message = "";

                        // The message says whether the check was armed by car-ready dropping or by
                        // another path that set _isCheckContactorEnabled.
                        if (_contactorCheckCausedByCarReady)
                            message = "CarReady became false during charging, but feedback remains!";
                        else
                            message = "Contactor turned on while CarReady was false!";

                        // Feedback that stays on without car-ready is handled as a charging error.
                        // The whole station is then marked not in operation and taken out of
                        // order.
                        HandleErrorsInCharging(EventType.Hardware_Error_Undefined_5, message);
                        Station.Instance.OperationData.IsInOperation = false;
                        Station.Instance.TakeOutOfOrder(message);
                    }
                }
                finally
                {
                    _isCheckContactorRunning = false;
                }
            }
        }

        #endregion DSM

        #region IEC 15118

        /// <summary>
        /// Reuses the Mennekes preparation. It returns false only when an exception escapes it, and
        /// preparation already catches its own errors inside its try block.
        /// </summary>
        public bool StartCharging_15118()
        {
            try
            {
                this.PrepareForCharging_Mennekes();
                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
        }

        #endregion
    }
}
