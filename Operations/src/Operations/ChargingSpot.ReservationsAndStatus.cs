/*
 * Monitors one charging spot's reservations and status, and runs its per-tick checks. A
 * meter-reading timer logs the meter value while charging and compares the measured current with
 * the session's last set current, using a 105% time window and an immediate 110% limit. A
 * reservation list guarded by _lockReservations is purged, updated and read by GetChSpotStatus,
 * which maps ChargingStatus to an availability value; the LCD, reservation-id and operation-status
 * queries are all built on that mapping or on ChargingStatus directly. PowerLoss and Dispose stop
 * the timers, and a one-shot OCPP timer re-arms itself only while a charge is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    partial class ChargingSpot : IDisposable
    {
        /// <summary>
        /// One logger shared by every ChargingSpot instance.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Read once, when the class is first initialized; later changes to ChStatSettings.Current
        /// do not reach this field, and HandleConfigUpdate does not refresh it.
        /// </summary>
        private static byte _modbusSlaveNr = ChStatSettings.Current.IEC61851SlaveNumber; // this assumes all the chspots use the same modbus slave.
        // Default
        private static readonly TimeSpan DefaultChargingScheduleInterval = new TimeSpan(hours: 0, minutes: 0, seconds: 10);

        // MeterReadingTimer-methods are responsible for _isMeterReadingTimerTickExecuting

        #region MeterReadingTimer-methods

        private class MaximumCurrentSettings
        {
            public UInt16 MaxCurrent;
            public PowerManagementTypeEnum PowerManagementType;
            public TimeSpan TimeTillNextCheck;
            public DsmSchedule DsmSchedule;
        }
        /// <summary>
        /// While charging, reads the meter value and checks the charging current.
        /// </summary>
        /// <param name="state"></param>
        private void MeterReadingTimer_Tick(object state)
        {
            // The flag is checked outside the lock, so a tick that overlaps a slow one returns at
            // once instead of queuing on the lock. The check and the set at the next lines are not
            // one step, so the lock still serializes any two ticks that pass together.
            if (_isMeterReadingTimerTickExecuting)
            {
                _log.Warn("MeterReadingTimer_Tick is already executing. This could be a sign of slow application performance.");
                return;
            }

            lock (_lockMeterReadingTimerTick)
            {
                _isMeterReadingTimerTickExecuting = true;
                try
                {
                    // A paused charge returns without stopping the timer, so ticks keep arriving
                    // and the checks resume as soon as the status goes back to Charging. The
                    // finally block still clears the flag.
                    if (ChargingStatus == ChargingStatusEnum.ChargingPaused)
                        return;

                    Utils.Debug(_log, "MeterReadingTimer_Tick");

                    // Any other non-charging status disables the timer. It stays off until code
                    // elsewhere calls Change on it again.
                    if (ChargingStatus != ChargingStatusEnum.Charging)
                    {
                        _meterReadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        return;
                    }

                    // If the car is not ready this tick is skipped, but the timer keeps running.
                    lock (_carReadyLock)
                    {
                        if (!_modbusListener.GetCarReady(_chargingSpotIndex))
                            return;
                    }

                    #region Gets meter value and writes to the log

                    // A null or NaN meter value is only logged; nothing later in the tick depends
                    // on it.
                    var meterValue = MeterReadingManager.ReadMeterValue(TaskPriority.ForStatus);
                    if (meterValue == null)
                        _log.Warn("Socket {0}: meterValue = null", this.Socket.SocketCode);
                    else if (float.IsNaN(meterValue.Value))
                        _log.Warn("Socket {0}: meterValue = NaN", this.Socket.SocketCode);
                    else
                        _log.Info("Socket {0}: meterValue = {1}", this.Socket.SocketCode, meterValue.Value);

                    #endregion

                    #region Check CurrentMax 2nd part
                    // The current check runs only for the integrated software protocol and only
                    // when max-current checking is enabled.
                    if (_meterCommunicationType == MeterCommunicationType.IntegratedSoftwareProtocol && _enableMaxCurrentChecking)
                    {
                        //Checks the charging current
                        var readCurrent = MeterReadingManager.ReadCurrent(TaskPriority.ForStatus, stopContactorTimer: true,
                                                                          desiredPhaseSeparation: 0, noOfReadings: 1);

                        if (readCurrent == null)
                        {
                            // Counts consecutive failed reads; any successful read sets it back to
                            // 0. Once it reaches 3, every further failed read reports
                            // BadCurrentReadings again for as long as ticks keep arriving in
                            // Charging.
                            _failedCurrentReads++;
                            // The first two consecutive failed reads only warn. A 105% window that
                            // is already running can still expire on them, because a missing
                            // reading neither stops nor restarts the stopwatch. The third
                            // consecutive failure raises BadCurrentReadings.
                            if (_failedCurrentReads < 3)
                            {
                                _log.Warn("Could not read current on charging spot " + this.Socket.SocketCode);

                                if (_currentOver105PercentSince.IsRunning)
                                    if (_currentOver105PercentSince.ElapsedMilliseconds > _maximumTimeOfCurrentOver105Percent)
                                        CurrentTooHigh("CurrentTooHigh: over 105% for more than " + _maximumTimeOfCurrentOver105Percent + "s. Last reading: null");
                            }
                            else
                            {
                                _log.Error("Could not read current on charging spot {0} for {1} consecutive times", this.Socket.SocketCode, _failedCurrentReads);
                                HandleErrorsInCharging(EventType.BadCurrentReadings, "");
                            }
                        }
                        else
                        {
                            _failedCurrentReads = 0;

                            float relativeCurrent;
                            // A zero set current would divide by zero. The value 1234 is above
                            // both 1.05 and 1.10, so such a reading starts or checks the 105%
                            // window and also calls CurrentTooHigh at the 110% check in the same
                            // tick.
                            if (UserSession.LastSetCurrent == 0)
                            {
                                _log.Error("LastSetCurrent was 0. Cannot calculate relativeCurrent");
                                relativeCurrent = 1234.0f;
                            }
                            else
                                relativeCurrent = readCurrent.Value / UserSession.LastSetCurrent;


                            if (relativeCurrent > 1.05)
                            {
                                // A running stopwatch means the previous successful reading was
                                // also over 105%, so only the elapsed time is compared here.
                                if (_currentOver105PercentSince.IsRunning)
                                {

                                    if (_currentOver105PercentSince.ElapsedMilliseconds > _maximumTimeOfCurrentOver105Percent)
                                        CurrentTooHigh("CurrentTooHigh: over 105% for more than " + _maximumTimeOfCurrentOver105Percent + "s. Last reading: " + readCurrent.Value);
                                }
                                else
                                {
                                    // Reset comes before Start because Stop keeps the elapsed
                                    // total. Start alone would resume from an older window and
                                    // could fire too early.
                                    _currentOver105PercentSince.Reset();
                                    _currentOver105PercentSince.Start();
                                }
                            }
                            else
                                _currentOver105PercentSince.Stop();

                            // This check is independent of the 105% branch. An expired window plus
                            // a reading over 110% calls CurrentTooHigh twice in the same tick.
                            if (relativeCurrent > 1.10)
                                CurrentTooHigh("CurrentTooHigh: over 110%. Last reading: " + readCurrent.Value);
                        }
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    // Any exception from the reads or the handlers is logged and reported as
                    // UnexpectedException. The finally block still clears the flag, so the next
                    // tick can run.
                    _log.ErrorException("", e);
                    HandleErrorsInCharging(EventType.UnexpectedException, e.Message);
                }
                finally
                {
                    _isMeterReadingTimerTickExecuting = false;
                }
            }
        }



        #endregion

        #region Reservation-methods

        /// <summary>
        /// Removes every reservation whose From is at or before now minus
        /// WaitingTimeAfterReservationStarted. Example with a 15-minute waiting time at 10:20: From
        /// 10:05 is removed, From 10:06 stays. Entries without a From are never purged. The method
        /// returns true only if something was removed.
        /// </summary>
        public bool PurgeReservationList()
        {
            lock (_lockReservations)
            {
                var cutoffTime = DateTime.Now.Subtract(Station.WaitingTimeAfterReservationStarted);

                // ToList takes a snapshot first; removing from _reservations while enumerating the
                // lazy Where would throw InvalidOperationException.
                var reservationsToRemove = _reservations.Where(r => r.From != null && r.From.Value <= cutoffTime).ToList();

                var removedAny = false;
                if (reservationsToRemove != null)
                {
                    foreach (var reservationToRemove in reservationsToRemove)
                    {
                        _reservations.Remove(reservationToRemove);
                        removedAny = true;
                    }
                }

                return removedAny;
            }
        }

        /// <summary>
        /// removes old reservation and then adds the new one (avoids duplicate issues, but certainly degrades performance
        /// </summary>
        /// <param name="newReservation"></param>
        /// <returns></returns>
        public bool UpdateReservation(Reservation newReservation)
        {
            // Despite its name, replaced ends up true only when no reservation with this ReservId
            // existed. The method returns true only for a brand-new id that was accepted; a
            // replacement and a rejection both return false.
            bool replaced;

            lock (_lockReservations)
            {
                // removes reservation with same transaction id, in case it already exists (update the existing one)
                var reservationToRemove = _reservations.Find(r => r.ReservId == newReservation.ReservId);

                if (reservationToRemove != null)
                {
                    _reservations.Remove(reservationToRemove);
                    replaced = false;
                }
                else
                    replaced = true;

                // checks if the new reservation ended already
                var cutoffTime = DateTime.Now.Subtract(Station.WaitingTimeAfterReservationStarted);
                // A reservation with the same id has already been removed, even when the new one
                // is rejected here or by the To check below. One without a From is rejected too,
                // since the socket's status reads its start.
                if (newReservation.From == null || newReservation.From < cutoffTime)
                    return false;

                // checks if the new reservation ended already (should be a different error)
                if (newReservation.To < DateTime.Now)
                    return false;

                // The list is not kept in order here; GetFirstReservation sorts on every call.
                _reservations.Add(newReservation);
                return replaced;
            }
        }

        /// <summary>
        /// Informs if reservation was found and removed.
        /// </summary>
        /// <param name="toRemove"></param>
        /// <returns></returns>
        public bool RemoveReservation(Reservation toRemove)
        {
            lock (_lockReservations)
            {
                // List.Remove matches using the default equality of Reservation, not by ReservId
                // as UpdateReservation does.
                return _reservations.Remove(toRemove);
            }
        }

        public Reservation GetFirstReservation()
        {
            lock (_lockReservations)
            {
                // OrderBy is stable, so reservations with equal From keep their insertion order.
                // An empty list yields null.
                return _reservations.OrderBy(r => r.From).FirstOrDefault();
            }
        }

        public List<Reservation> GetReservationList()
        {
            // Returns the internal list itself, not a copy, and does not take _lockReservations,
            // so changes made through the result act directly on this spot's reservations.
            return _reservations;
        }

        #endregion //Reservation-methods


        #region Socket status methods

        /// <summary>
        /// With no user id, a reservation inside its blocking window reports ReservedBlocked even
        /// to its owner.
        /// </summary>
        public ChSpotStatus GetChSpotStatus()
        {
            return GetChSpotStatus(null);
        }
        public ChSpotStatus GetChSpotStatus(int? userId)
        {
            var result = new ChSpotStatus();

            // This query has side effects. A socket that is not in working order is switched to
            // OutOfOrder and loses its session before the status is mapped.
            if (!this.Socket.IsInWorkingOrder)
            {
                ChargingStatus = ChargingStatusEnum.OutOfOrder;
                this.UserSession = null;
            }

            switch (ChargingStatus)
            {
                case ChargingStatusEnum.NotCharging:           // needs Reservation Check
                {
                    // Every status query purges old reservations; the reporting timer is triggered
                    // only when something was actually removed.
                    if (PurgeReservationList())
                        Station.Instance.TriggerReportingTimer();

                    var firstReservation = GetFirstReservation();

                    if (firstReservation == null)
                    {
                        result.Status = ChSpotAvailabilityEnum.Available;
                        return result;
                    }

                    // From.Value assumes the earliest reservation has a start time.
                    var timeRemaining = firstReservation.From.Value.Subtract(DateTime.Now);

                    // Example with a 30-minute warning time and a 10-minute blocking time: a start
                    // in 45 minutes gives Available and a start in 20 minutes gives
                    // ReservedAvailable. A start in 5 minutes, or a start that has passed but is
                    // still within the waiting time (negative remaining time, with a non-negative
                    // blocking time), falls through to the owner check.
                    if (timeRemaining > Station.WarningTimeBeforeReservation)
                    {
                        result.Status = ChSpotAvailabilityEnum.Available;
                        return result;
                    }

                    if (timeRemaining <= Station.WarningTimeBeforeReservation && timeRemaining > Station.BlockingTimeBeforeReservation)
                    {
                        // Adding the remaining span to a fixed midnight lets the short time-of-day
                        // format print it. For example, 20 min 30 s becomes 00:20:30 before
                        // formatting.
                        var dt = new DateTime(2000, 01, 01).Add(timeRemaining);

                        result.AdditionalData = dt.ToString(CurrentLanguage.ShortTimeFormat);
                        result.Status = ChSpotAvailabilityEnum.ReservedAvailable;
                        return result;
                    }

                    // Only the reservation's owner, identified by the userId passed in, sees
                    // Available inside the blocking window; everyone else gets ReservedBlocked.
                    if (userId != null && userId == firstReservation.UserId)
                    {
                        result.Status = ChSpotAvailabilityEnum.Available;
                        return result;
                    }

                    result.Status = ChSpotAvailabilityEnum.ReservedBlocked;
                    return result;

                }

                case ChargingStatusEnum.WaitingForCarReady:
                    result.Status = ChSpotAvailabilityEnum.WaitingForCarReady;
                    return result;

                case ChargingStatusEnum.OutOfOrder:
                    result.Status = ChSpotAvailabilityEnum.NotWorking;
                    return result;

                case ChargingStatusEnum.Charging:
                    result.Status = ChSpotAvailabilityEnum.Charging;
                    return result;

                case ChargingStatusEnum.StoppedCharging:
                    result.Status = ChSpotAvailabilityEnum.StoppedCharging;
                    return result;

                case ChargingStatusEnum.ChargingPaused:
                    result.Status = ChSpotAvailabilityEnum.ChargingPaused;
                    return result;

                case ChargingStatusEnum.HasErrors:
                    result.Status = ChSpotAvailabilityEnum.NotWorking;
                    return result;

                case ChargingStatusEnum.SelfTest:
                    result.Status = ChSpotAvailabilityEnum.SelfTest;
                    return result;

                case ChargingStatusEnum.RCDAutoreclosure:
                    result.Status = ChSpotAvailabilityEnum.RCDAutoreclosure;
                    return result;
                // An unmapped status is treated like a fault: it is forced to OutOfOrder and the
                // session is cleared, just as for a socket that is not in working order.
                default:
                    Utils.Debug(_log, "Error: Invalid ChargingStatus (" + ChargingStatus + ")");
                    ChargingStatus = ChargingStatusEnum.OutOfOrder;
                    this.UserSession = null;
                    result.Status = ChSpotAvailabilityEnum.NotWorking;
                    return result;
            }
        }

        /// <summary>
        /// Builds the LCD text for the status from GetChSpotStatus(), so it has that method's side
        /// effects. On a single-spot station some texts leave out the socket code and pass only the
        /// time or amount.
        /// </summary>
        public ChSpotAvailabilityEnum GetStatusForLcd(out string lcdText, out string cultureName)
        {
            // Set up front so that any status without a case below leaves an empty text.
            lcdText = "";
            var chSpotStatus = GetChSpotStatus();

            switch (chSpotStatus.Status)
            {
                case ChSpotAvailabilityEnum.Available:
                    lcdText = string.Format(CurrentLanguage.HalfLcd_SocketAvailable,
                                            this.Socket.SocketCode);
                    break;
                case ChSpotAvailabilityEnum.ReservedAvailable:
                    if (Station.NrOfChSpots == 1)
                        lcdText = string.Format(CurrentLanguage.HalfLcd_SocketReservedAvailable,
                                                chSpotStatus.AdditionalData);
                    else
                        lcdText = string.Format(CurrentLanguage.HalfLcd_SocketReservedAvailable,
                                                this.Socket.SocketCode,
                                                chSpotStatus.AdditionalData);
                    break;
                case ChSpotAvailabilityEnum.WaitingForCarReady:
                    lcdText = CurrentLanguage.HalfLcd_WaitingForCarReady;
                    break;
                case ChSpotAvailabilityEnum.ReservedBlocked:
                    lcdText = string.Format(CurrentLanguage.HalfLcd_SocketReservedBlocked,
                                            this.Socket.SocketCode);
                    // ReservationBecameActive is sent only on the transition into ReservedBlocked
                    // as seen by this method, because _lastStatusForLcd is updated only here.
                    if (_lastStatusForLcd != ChSpotAvailabilityEnum.ReservedBlocked)
                        MonitoringHelper.SendEvent(EventType.ReservationBecameActive, this.Socket.SocketCode, "", _chargingStatus);
                    break;
                case ChSpotAvailabilityEnum.Charging:
                    if (Station.NrOfChSpots == 1)
                        lcdText = string.Format(CurrentLanguage.HalfLcd_ChargingStatus,
                                                GetChargedAmountString());
                    else
                        lcdText = string.Format(CurrentLanguage.HalfLcd_ChargingStatus,
                                                this.Socket.SocketCode,
                                                GetChargedAmountString());
                    break;
                case ChSpotAvailabilityEnum.ChargingPaused:
                    if (Station.NrOfChSpots == 1)
                        lcdText = CurrentLanguage.HalfLcd_ChargingPaused;
                    else
                        lcdText = string.Format(CurrentLanguage.HalfLcd_ChargingPaused,
                                                this.Socket.SocketCode);
                    break;
                case ChSpotAvailabilityEnum.StoppedCharging:
                    // Whether the cable is still in the car decides between the two end-of-charge
                    // texts.
                    if (_modbusListener.GetIsCableInCar(_chargingSpotIndex))
                    {
                        lcdText = CurrentLanguage.HalfLcd_ChargingEndedUnplugTheCable;
                    }
                    else
                        lcdText = CurrentLanguage.HalfLcd_ChargingEnded;
                    break;
                case ChSpotAvailabilityEnum.NotWorking:
                    lcdText = string.Format(CurrentLanguage.HalfLcd_SocketNotWorking,
                                            this.Socket.SocketCode);
                    break;
                case ChSpotAvailabilityEnum.SelfTest:
                    lcdText = string.Format("Socket {0} SelfTest", this.Socket.SocketCode);
                    break;
                case ChSpotAvailabilityEnum.RCDAutoreclosure:
                    lcdText = string.Format("Socket {0} RCD Auto-reclosure", this.Socket.SocketCode);
                    break;
            }
            // Stored after every call, which is how the next call detects the change into
            // ReservedBlocked.
            _lastStatusForLcd = chSpotStatus.Status;

            cultureName = CurrentLanguage.CultureName;

            return chSpotStatus.Status;
        }

        public short GetReservationStatusId()
        {
            if (this.UserSession != null)  // if there's an user session, consider it fully reserved. UserSession determines if chSpot is reserved, not a session validated by reservation id.
            {
                if (this.UserSession.Reservation != null)
                    return (short)ReservationStatusEnum.ReservedAndUsedByUser;
                else
                    return (short)ReservationStatusEnum.NotReserved;    // user doesn't know his reservation! (it was anonymous)
            }

            // With no session, only ReservedBlocked counts as reserved; ReservedAvailable (inside
            // the warning window) reports NotReserved. This call may also purge reservations and
            // trigger reporting.
            var chSpotStatus = GetChSpotStatus();

            if (chSpotStatus.Status == ChSpotAvailabilityEnum.ReservedBlocked)
                return (short)ReservationStatusEnum.ReservedAndNotUsedByUser;

            return (short)ReservationStatusEnum.NotReserved;
        }

        public ChSpotOperationStatusEnum GetOperationStatus()
        {
            switch (ChargingStatus)
            {
                case ChargingStatusEnum.NotCharging:

                    if (UserSession != null)
                    {
                        // A NotCharging spot counts as in preparation only when its session is the
                        // one PrepareForCharging holds as OrphanUserSession.
                        if (Station.Instance.PrepareForCharging.OrphanUserSession == UserSession)
                            return ChSpotOperationStatusEnum.InPreparationForCharging;
                        _log.Warn("Unless the charging session is just finishing (in which case ChargingStatus could have changed, but UserSession hasn't been reset yet) this could be an error on socket " + this.Socket.SocketCode + " : ChargingStatusEnum.NotCharging + UserSession != null + user session is not the same as the OrphanUserSession");
                        return ChSpotOperationStatusEnum.Available;//free
                    }

                    // Here ReservedAvailable and Available both map to Available.
                    var chSpotStatus = GetChSpotStatus();

                    if (chSpotStatus.Status == ChSpotAvailabilityEnum.ReservedBlocked)
                        return ChSpotOperationStatusEnum.ReservedBlocked;

                    return ChSpotOperationStatusEnum.Available;//free
                case ChargingStatusEnum.WaitingForCarReady:
                    return ChSpotOperationStatusEnum.WaitingForCarReady;
                case ChargingStatusEnum.Charging:
                    return ChSpotOperationStatusEnum.Charging;
                case ChargingStatusEnum.ChargingPaused:
                    return ChSpotOperationStatusEnum.ChargingPaused;
                case ChargingStatusEnum.StoppedCharging:
                    return ChSpotOperationStatusEnum.StoppedCharging;
                case ChargingStatusEnum.OutOfOrder:
                    return ChSpotOperationStatusEnum.OutOfOrder;
                case ChargingStatusEnum.HasErrors:
                    return ChSpotOperationStatusEnum.HasErrors;
                // SelfTest and RCDAutoreclosure have no case here, so they land
                // in this branch and report OutOfOrder.
                default:
                    _log.Error("ChargingStatus has value that was not properly implemented: " + ChargingStatus);
                    return ChSpotOperationStatusEnum.OutOfOrder;
            }
        }

        #endregion


        /// <summary>
        /// Takes _startStopChargingLock so the reset cannot interleave with other code that holds
        /// the same lock.
        /// </summary>
        internal void PutInOperation()
        {
            lock (_startStopChargingLock)
            {
                ChargingStatus = ChargingStatusEnum.NotCharging;
                UserSession = null;
            }
        }

        /// <summary>
        /// Sets the abort and ignore flags and stops only the charging, meter-reading and OCPP
        /// timers before disposing the contactor; the other timers are stopped in Dispose. No lock
        /// is taken here.
        /// </summary>
        public void PowerLoss()
        {
            _log.Info("Charging spot {0} Power Loss procedure started", this.Socket.SocketCode);

            _emergencyAbort = true;
            _isWaitingForCarReady = false;
            _isIgnoringSocketEvents = true;

            _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _meterReadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _ocppMeterValueSampleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            this.Contactor.Dispose();

            _log.Info("Charging spot {0} Power Loss procedure complete", this.Socket.SocketCode);
        }

        #region IDisposable for ChargingSpot

        /// <summary>
        /// Explicit disposal; after it the finalizer is suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer runs the same timer and worker teardown with disposing false.
        /// </summary>
        ~ChargingSpot() 
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // _disposed makes a repeated call skip the teardown. Each timer has its own try block,
            // so a failing timer does not prevent the rest from being stopped, and any errors are
            // ignored.
            if (!_disposed)
            {
                // Free unmanaged resources
                
                
                _log.Debug("Disposing ChargingSpot");
                try { _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite); _chargingTimer.Dispose(); } catch { }
                try { _ocppMeterValueSampleTimer.Change(Timeout.Infinite, Timeout.Infinite); _ocppMeterValueSampleTimer.Dispose(); } catch { }
                try { _meterReadingTimer.Change(Timeout.Infinite, Timeout.Infinite); _meterReadingTimer.Dispose(); } catch { }
                try { _chargingScheduleTimer.Change(Timeout.Infinite, Timeout.Infinite); _chargingScheduleTimer.Dispose(); } catch { }
                try { _checkContactorTimer.Change(Timeout.Infinite, Timeout.Infinite); _checkContactorTimer.Dispose(); } catch { }
                
                try { _cablePlugOutTimer.Change(Timeout.Infinite, Timeout.Infinite); _cablePlugOutTimer.Dispose(); } catch { }
                
                try { _voltageReadingTimer.Change(Timeout.Infinite, Timeout.Infinite); _voltageReadingTimer.Dispose(); } catch { }

                try
                {
                    // A LoadProfileWorker is disposed only for these three meter manager types;
                    // other managers are left as they are.
                    if (MeterReadingManager is MeterReadingManagerDrs202m)
                        ((MeterReadingManagerDrs202m)MeterReadingManager).LoadProfileWorker.Dispose();
                    else if (MeterReadingManager is MeterReadingManagerDrt301cII)
                        ((MeterReadingManagerDrt301cII)MeterReadingManager).LoadProfileWorker.Dispose();
                    else if (MeterReadingManager is MeterReadingManagerAlgodue)
                        ((MeterReadingManagerAlgodue)MeterReadingManager).LoadProfileWorker.Dispose();
                }
                catch { }
                
                
                
                _disposed = true;
            }

            // Suppressing finalization only on the explicit path keeps the finalizer from running
            // the teardown a second time.
            if (disposing)
            {
                // Free managed resources (nothing to do)
                GC.SuppressFinalize(this);
            }
        }
        #endregion



        /// <summary>
        /// Only RequiresAuthentication is taken from the new settings.
        /// </summary>
        internal void HandleConfigUpdate(ChStatSettings settings)
        {
            _requiresAuthentication = settings.RequiresAuthentication;
        }


        /// <summary>
        /// Runs only for OCPP 1.6. An interval under 60 is raised to 60 and written back to the
        /// shared station state. The timer is one-shot, with its period set to Infinite, and the
        /// tick re-arms it.
        /// </summary>
        private void StartOcppMeterValuesTimer()
        {
            if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.OCPP1_6)
            {
                if (StationState.Current.Ocpp16Settings.MeterValueSampleInterval < 60)
                    StationState.Current.Ocpp16Settings.MeterValueSampleInterval = 60;

                var time = StationState.Current.Ocpp16Settings.MeterValueSampleInterval * StationConstants.MS_IN_SEC;
                _ocppMeterValueSampleTimer.Change(time, Timeout.Infinite);
            }
        }
        private void OcppMeterValueTimer_Tick(object notUsed)
        {
            _log.Debug("OcppMeterValueTimer_Tick");
            // Disarmed first, so the timer cannot fire again while this tick is still sending.
            _ocppMeterValueSampleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                var chargingAmount = this.GetChargedAmount();
                var chargingPower = MeterReadingManager.ReadCurrentPower(TaskPriority.OCPP);
                var temperature = (float?)_modbusListener.Temperature;
                // A local copy keeps the checks and the read of ChargingId on the same session,
                // even if UserSession is replaced concurrently.
                var chargingSession = this.UserSession;
                int? chargingId = null;
                if (chargingSession != null)
                {
                    // A temporary charging id is never sent; chargingId stays null in that case.
                    if (chargingSession.IsTemporaryChargingId == false)
                        chargingId = chargingSession.ChargingId;
                }
                MonitoringHelper.OCPP1_6_MeterValues(this.Socket.SocketCode, chargingId, chargingAmount, chargingPower, temperature, DateTime.Now);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            finally
            {
                try
                {
                    // ChargingStatus is read once, so the choice between re-arming and stopping
                    // rests on a single value. The timer is re-armed only while charging, paused
                    // or waiting for the car.
                    var chargingState = ChargingStatus;
                    if (chargingState == ChargingStatusEnum.Charging
                        || chargingState == ChargingStatusEnum.ChargingPaused
                        || chargingState == ChargingStatusEnum.WaitingForCarReady)
                    {
                        StartOcppMeterValuesTimer();
                    }
                    else
                    {
                        _ocppMeterValueSampleTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _log.Info("Stopped _ocppMeterValueSampleTimer because ChargingSTatus=" + chargingState);
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorException("Could not reschedule _ocppMeterValueSampleTimer", e);
                }
            }
        }
    }
}
