using System;
using System.Linq;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using MeterCommon;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
  internal partial class ChargingSpot : IDisposable
  {
    #region Initialization

    /// <summary>
    /// Starts a background thread that waits until no cable is in the station and then runs the self-test.
    /// </summary>
    private void LaunchSelfTestTask()
    {
      Thread startSelfTest = new Thread(new ThreadStart(delegate()
      {
        _log.Debug("#{0} ChargingSpotCheck started", _chargingSpotIndex);
       
        // With one combined feedback flag the test is skipped; only socket 0 logs it so the
        // warning appears once for all sockets.
        if (_modbusListener.IsFeedbackRepresentedAsOneFlag)
        {
          if (_chargingSpotIndex == 0)
            _log.Warn("ChargingSpotCheck will not be performed due to IsFeedbackRepresentedAsOneFlag = true");
          return;
        }

        // States run WaitingForModbusReady, WaitingForNoCableInStation, WaitForNoCableDelay,
        // Checking, Finished; a cable seen when the delay ends sends it back to
        // WaitingForNoCableInStation.
        CheckingEnum checkingState = CheckingEnum.WaitingForModbusReady;
        int error = 0;
        int loopCount = 0;
        try
        {
          DateTime waitTill = DateTime.Now;
          bool cable = false;
            
          // There is no timeout; a cable left in the station keeps this thread waiting.
          while (true)
          {
            loopCount++;

            bool skipSleep = false;

            switch (checkingState)
            {
              case CheckingEnum.WaitingForModbusReady:
                if (_modbusListener.AreIECFlagsUpToDate)
                {
                  // In XC17 this seems to be necessary to assure 
                  // that _modbusListener.GetIsCableInCar gives correct results
                  System.Threading.Thread.Sleep(3000);

                  checkingState = CheckingEnum.WaitingForNoCableInStation;
                  // Remembers a cable present at first look so the later delay becomes 60 s
                  // instead of 1 or 5.
                  cable = _modbusListener.IsCableInStation(_chargingSpotIndex);
                  // skipSleep moves straight to the next state without the 1 s pause.
                  skipSleep = true;
                }
                break;

              case CheckingEnum.WaitingForNoCableInStation:
                // Both an empty station and _voltagesRead are needed to leave this state.
                if ((!_modbusListener.IsCableInStation(_chargingSpotIndex)) && (_voltagesRead))
                {
                  // wait
                  checkingState = CheckingEnum.WaitForNoCableDelay;
                  // Wait one second on socket that is first. 5 seconds on the other sockets
                  // We have cases where there is a cable plugged on some predefined time
                  // and we do not have eny indications on the HMI
                  // so we have to wait to distinguish between those two cases

                  int secondsToWait = _chargingSpotIndex == 0 ? 1 : 5;

                  // Once cable is true it is never reset, so every later delay on this socket is
                  // 60 s.
                  if (cable)
                  {
                    // if cable was inserted during the first wait for detection of missing cable period
                    // then we wait 60 seconds 
                    // otherwise we wait predefined 1 or 5 seconds
                    waitTill = DateTime.Now.AddSeconds(60);      
                  }
                  else
                  {
                    waitTill = DateTime.Now.AddSeconds(secondsToWait);
                  }
                  skipSleep = true;
                }
                break;

              case CheckingEnum.WaitForNoCableDelay:

                // The cable is checked again only when the delay ends; one inserted and removed
                // inside the window is not seen.
                if (DateTime.Now >= waitTill)
                {
                  if (_modbusListener.IsCableInStation(_chargingSpotIndex))
                  {
                    checkingState = CheckingEnum.WaitingForNoCableInStation;
                    cable = true;
                  }
                  else
                  {
                    checkingState = CheckingEnum.Checking;
                    skipSleep = true;
                  }
                }
                break;

              case CheckingEnum.Checking:
                Byte retVal=0;
                // The state goes to Finished whatever the result, so the test runs once per
                // launch.
                bool checking = RunSelfTest(out retVal);
                if (!checking || _chargingStatus == ChargingStatusEnum.HasErrors)
                  error = 1;

                checkingState = CheckingEnum.Finished;
                break;

              default:
                _log.Debug("LaunchChargingSpotCheck: should not be here, state: {0}", checkingState);
                break;
            }
          
            if (checkingState == CheckingEnum.Finished)
            {
              break;
            }
              
            if (!skipSleep)
              Thread.Sleep(1000);
          }
        }
        catch (Exception exc)
        {
          // An exception ends the thread with no further attempt.
          _log.ErrorException(string.Format("#{0} ChargingSpotCheck failed", _chargingSpotIndex), exc);
          error = 1;
        }

        if (error > 0)
        {
          _log.Error("#{0} ChargingSpotCheck error: {1}",
            _chargingSpotIndex, error);
        }
        else
        {
          _log.Info("#{0} ChargingSpotCheck finished OK",
            _chargingSpotIndex);
        }
      }));

      // A background thread does not keep the process alive if it is still waiting for the cable.
      startSelfTest.IsBackground = true;
      startSelfTest.Start();
    }
    #endregion

    #region Self-test
    public bool RunSelfTest(out Byte retVal)
    {
      // retVal starts at 255 so a caller never mistakes an unsent test for real feedback; only the
      // start-command failure path returns it unchanged.
      retVal = Byte.MaxValue;

      // Captured before the status becomes SelfTest so a passing test can restore it.
      ChargingStatusEnum prevChargingStatus = ChargingStatus;

     /* In case of selftest we want to distinguish states when we have seltest and when we have 
      * real charging. Then we do not need to block socket.
      */
      _chargingStatus = ChargingStatusEnum.SelfTest;

      bool commandSucceeded = false;

      commandSucceeded = Contactor.SendSelfTestCommand(Contactor.SelfTestCommand.On);

      if (commandSucceeded == true)
      {
        // Polls up to four times, one second apart, leaving early once bit value 8 is set, so at
        // most about 4 s pass before the Off command.
        for (int i=0; i<4; i++)
        {
          Thread.Sleep(1000);

          //For some current values the SelfTest feedback is not obtainable
          //If previous feedback cannot be obtained a new instruction is transmitted 
          retVal = ModbusListener.selfTestFeedbackData[_chargingSpotIndex];
          if ((retVal & 8) > 0)
          {
            ////If feedback is obtained no need for new instruction transmission
            break;
          }
      }

      byte[] tmpByteArray = ModbusListener.selfTestFeedbackData;
      retVal = tmpByteArray[_chargingSpotIndex];

      // Off is sent whatever the feedback showed, and its result alone becomes the return value: a
      // passing feedback with a failed Off still returns false.
      commandSucceeded = Contactor.SendSelfTestCommand(Contactor.SelfTestCommand.Off);

      string msg = "";
      // Read feedback bits if socket was in selftest state
      if ((retVal & 8) > 0)
      {
          // Both branches pass only when the low three bits equal _haveVoltagesOnPhases exactly
          // and that mask is non-zero; e.g. mask 7 with feedback 5 fails and is reported as "101".
          if (ChStatSettings.Current.ChargingSpots[_chargingSpotIndex].IsChargingPowerThreePhase == true)
          {
	          // Three phase
	          if( ( (retVal & 0x7) == _haveVoltagesOnPhases) && (_haveVoltagesOnPhases > 0) )
	          {
	            // Restored before the event is sent so the pass event carries the pre-test status.
	            _chargingStatus = prevChargingStatus;
	            msg = "SelfTest OK";
	            MonitoringHelper.SendEvent(EventType.SelfTestOK, Socket.SocketCode, msg, _chargingStatus);
	            _log.Info("#{0} {1}", Socket.SocketCode, msg);
	          }
	          else
	          {
	            msg = string.Format("Missing some phases in feedback! ({0})",
	              Convert.ToString((retVal & 0x7), 2).PadLeft(3, '0'));
	            MonitoringHelper.SendEvent(EventType.SelfTestError, Socket.SocketCode, msg, _chargingStatus);
	            _log.Error("#{0} {1}", Socket.SocketCode, msg);
	            _chargingStatus = ChargingStatusEnum.HasErrors;
	          }
        }
          else
          {
            // Single phase
            if (((retVal & 0x7) == _haveVoltagesOnPhases) && (_haveVoltagesOnPhases > 0))
            {
              _chargingStatus = prevChargingStatus;
              msg = "SelfTest OK";
              MonitoringHelper.SendEvent(EventType.SelfTestOK, Socket.SocketCode, "SelfTest OK", _chargingStatus);
              _log.Info("#{0} {1}", Socket.SocketCode, msg);
            }
            else
            {
		          // The single-phase message shows only bit value 1, padded to three digits, e.g.
		          // "001" or "000".
		          msg = string.Format("Missing phase in feedback! ({0})",
              Convert.ToString((retVal & 0x1), 2).PadLeft(3, '0'));
		          MonitoringHelper.SendEvent(EventType.SelfTestError, Socket.SocketCode, msg, _chargingStatus);
		          _log.Error("#{0} {1}", Socket.SocketCode, msg);
		          _chargingStatus = ChargingStatusEnum.HasErrors;
            }
        }
      }
      else
      {
        _chargingStatus = ChargingStatusEnum.HasErrors;
        msg = "SelfTest was not performed!";
        MonitoringHelper.SendEvent(EventType.SelfTestError, Socket.SocketCode, msg, _chargingStatus);
        _log.Error("#{0} {1}", Socket.SocketCode, msg);
      }

      // End of SelfTest procedure
      if (!commandSucceeded)
      {
        _chargingStatus = ChargingStatusEnum.HasErrors;
        msg = "End of SelfTest command failed";
        MonitoringHelper.SendEvent(EventType.SelfTestError, Socket.SocketCode, msg, _chargingStatus);
        _log.Error("#{0} {1}", Socket.SocketCode, msg);
      }

      // The status stays SelfTest or ChargerError for these 3 s after Off and is only then
      // restored.
      Thread.Sleep(3000);

      // End of SelfTest procedure
      // _chargingStatus can be ChargerError            - if SelfTest has errors
      //                        prevChargingStatus      - if SelfTest was successfull on all phases and 
      //                                                  SelfTest command was on and off
      if (_chargingStatus != ChargingStatusEnum.HasErrors)
        _chargingStatus = prevChargingStatus;

      //SelfTest process ended clear flag
      tmpByteArray[_chargingSpotIndex] = 0;

      return commandSucceeded;
      }
      else
      {
        // The On command was not accepted, so no Off is sent on this path.
        _chargingStatus = ChargingStatusEnum.HasErrors;
        MonitoringHelper.SendEvent(EventType.SelfTestError, Socket.SocketCode, "SelfTest start command failed", _chargingStatus);
        _log.Error("#{0} SelfTest start command failed", Socket.SocketCode);

        return commandSucceeded;
      }
    }
    #endregion

    #region Charging
    /// <summary>
    /// Updates the charging plan of this socket when the DSM schedules change.
    /// </summary>
    void DsmScheduleManager_SchedulesChanged(object sender, EventArgs e)
    {
      Utils.Debug(_log, string.Format("Updating charging plan on socket {0} due to SchedulesChanged event", Socket.SocketCode));
      // Passing true makes the tick urgent, so it waits for a running tick instead of being
      // skipped.
      ChargingScheduleTimer_Tick(true);
    }


    /// <summary>
    /// Applies one of the schedules. Sets max charging current for this socket, or pauses charging if it is below the minimum current.
    /// </summary>
    void ChargingScheduleTimer_Tick(object isUrgentObj)
    {
      // The argument is the timer state or true; anything not convertible to bool counts as
      // non-urgent.
      bool isUrgent = false;
      if (null != isUrgentObj)
      {
        try
        {
          isUrgent = Convert.ToBoolean(isUrgentObj);
        }
        catch { }
      }

      // Non-urgent ticks are dropped while one is running; urgent ones queue on the lock below.
      if (!isUrgent && _isChargingScheduleTimerTickRunning)
      {
        return;
      }

      if (isUrgent)
        _log.Debug("ChargingScheduleTimer_Tick {0} URGENT", Socket.SocketCode);

      lock (_lockChargingScheduleTimerTick)
      {
        MaximumCurrentSettings target = null;
        try
        {
          _isChargingScheduleTimerTickRunning = true;

          _log.Debug("ChargingScheduleTimer_Tick (socket {0}) started. ChargingStatus = {1}", Socket.SocketCode, ChargingStatus);

          // Only these statuses get a plan; otherwise target stays null and the finally block
          // leaves the timer stopped.
          bool onCharging = false;
          if (ChargingStatus == ChargingStatusEnum.Charging ||
              ChargingStatus == ChargingStatusEnum.EndedByStationWaitForCableUnplug ||
              ChargingStatus == ChargingStatusEnum.ChargingPaused)
            onCharging = true;

          if(onCharging)
          {
            target = GetMaximumAllowedCurrent();
            if (target.DsmSchedule != null)
              Utils.Debug(_log, "Got schedule #{0}: {1}", target.DsmSchedule.Id, target.DsmSchedule.ToString());
            else
              Utils.Debug(_log, "Target schedule is null");

            _log.Debug("ChargingScheduleTimer_Tick {0}: waiting for lock", Socket.SocketCode);
            // Lock order is _lockChargingScheduleTimerTick, then _startStopChargingLock;
            // PauseCharging and ResumeCharging take the second one again on the same thread, which
            // Monitor allows.
            lock (_startStopChargingLock)
            {
              _log.Debug("ChargingScheduleTimer_Tick {0}: locked", Socket.SocketCode);
              UserSession us = UserSession;
              if (null == us)
              {
                _log.Warn("ChargingScheduleTimer_Tick: UserSession is null. This could be normal if charging was ending during ChargingScheduleTimer_Tick execution.");
                // A null target also stops the timer from being renewed.
                target = null;
              }

              else if (target.MaxCurrent != us.LastSetCurrent)
              {
                // Something changed, so we should update IEC

                bool success = true;

                // Pausing needs current below MinChSpotCurrent while not paused; resuming needs
                // paused with current at least the minimum. A paused socket still below the
                // minimum falls to the plain SetMaxCurrent branch.
                if (target.MaxCurrent < MinChSpotCurrent &&
                  ChargingStatus != ChargingStatusEnum.ChargingPaused)
                {
                  // Pause charging
                  PauseCharging(target);
                }
                else if (ChargingStatus == ChargingStatusEnum.ChargingPaused &&
                  target.MaxCurrent >= MinChSpotCurrent)
                {
                  ResumeCharging(target);
                }
                else
                {
                  // Just adjust the current
                  success = SetMaxCurrent(target.MaxCurrent, "ChargingScheduleTimer_Tick");
                }

                // success changes only in the adjust branch; pause and resume failures are handled
                // inside those methods.
                if (!success)
                {
                  Utils.Error(_log, "ChargingScheduleTimer_Tick: SetMaxCurrent couldn't write to IEC");
                  //IEC may have fail behind, but there is a protection and it won't work so we can keep charging I think?
                  HandleErrorsInCharging(EventType.CouldNotSetMaximumCurrent,
                    "ChargingScheduleTimer_Tick: SetMaxCurrent couldn't write to IEC. Modbus PresetSingleRegister failed.");
                  _isIgnoringSocketEvents = false;
                  // The finally block still runs on this return, so the timer is re-armed.
                  return;
                }
              }
            }
            _log.Debug("ChargingScheduleTimer_Tick {0}: freed lock", Socket.SocketCode);
          }
        }
        catch (Exception exc)
        {
          _log.ErrorException("ChargingScheduleTimer_Tick on socket " + Socket.SocketCode, exc);
        }
        finally
        {
          int start=0;
          string val = "null";
          if (target==null)
          {
            Utils.Debug(_log, "CST soc{0} will NOT renew timer", Socket.SocketCode);
          }
          else
          {
            // One extra second puts the next tick past the schedule boundary, e.g. 00:05:00 gives
            // 301000 ms.
            TimeSpan span = target.TimeTillNextCheck.Add(new TimeSpan(0,0,1));
            start = (int)span.TotalMilliseconds;
            val = span.ToString();
            // One-shot timer: each tick arms the next one.
            _chargingScheduleTimer.Change(start, Timeout.Infinite);
            Utils.Debug(_log, "CST soc{0} startAfter={1} ms={2}", Socket.SocketCode, val, start);
          }
          
          // Cleared in finally so an exception cannot leave later non-urgent ticks blocked.
          _isChargingScheduleTimerTickRunning = false;
        }
      }
    }

    void ResumeCharging(MaximumCurrentSettings target)
    {
      bool success;
      CableLocking clo;
      lock (_startStopChargingLock)
        {
            _log.Info("ResumeCharging started");

            // Without a cable in the car the session ends: contactor off and unlocked, current 0,
            // end message sent, session cleared.
            if ( !_modbusListener.GetIsCableInCar(_chargingSpotIndex) )
            {
                _log.Info("Stopping ResumeCharging because cable isn't plugged in.");

                Contactor.TurnOff(CableLocking.Unlock, "Stopping ResumeCharging because cable isn't plugged in." );
                ChargingStatus = ChargingStatusEnum.NotCharging;
                _modbusListener.SetMaximumAllowedCurrent( Socket.SocketCode, 0);

                SendEndOfChargingMessage( "ResumeCharging" );

                UserSession = null;
                return;
            }

            success = true;

            clo = _requiresAuthentication ? CableLocking.Lock : CableLocking.Unlock;

            if (!_modbusListener.GetCarReady(_chargingSpotIndex))
            //Working with IEC BIT 6
            {
                _log.Debug("ResumeCharging: missing car ready");

                // SignalCarToGetReady is tried twice, back to back.
                success = Contactor.SignalCarToGetReady(clo);
                if (!success)
                    success = Contactor.SignalCarToGetReady(clo);

                if ( !success )
                {
                    _log.Warn("Cannot ResumeCharging because CarReady is OFF. Pausing charging and waiting for CarReady...");
                    // The status is set directly, since PauseCharging logs an error and does
                    // nothing unless the status is Charging.
                    _isWaitingForCarReady = true;

                    // 2015.05.28. - ENGR00002268 - UI shows wrong information for second socket in 3P+1P
                    // Set the status to PausedByCable (that is what it is) instead of calling PauseCharging again.
                    ChargingStatus = ChargingStatusEnum.ChargingPaused;
                    return;
                }
            }
            else
                _log.Debug("ResumeCharging: got car ready");

            // OK set ChargingStatus to charging 
            // otherwise will not continue with charging
            ChargingStatus = ChargingStatusEnum.Charging;

            // ENGR00001540: Remote Start will fail with "Socket is Busy" error
            // after the power to the EVSE has cut off, but not yet back on.
            // Re-added from CAN_SMI_R1-167. Removed by preference indicator 2. ("Always write the new one"),
            // because the HB sends both charging power and mode with the Remote Start command.
            // NOTE: There is still a miniscule chance of failure to write remote command for this plugged in
            // and unlocked user, if this setting doesn't go through after 2 or 3 tries.
            // If commands are written within a second apart, then this setting will write as soon as available.
            success = SetMaxCurrent(target.MaxCurrent, "ResumeCharging");

            if (!success)
            {
                _log.Error("ResumeCharging: SetMaxCurrent couldn't write to IEC");
                //IEC may have fail behind, but there is a protection and it won't work so we can keep charging I think?
                HandleErrorsInCharging(EventType.CouldNotSetMaximumCurrent, "ResumeCharging: SetMaxCurrent couldn't write to IEC");
                return;
            }

            // Up to three TurnOn attempts, 500 ms apart, stopping early once feedback appears or
            // the cable leaves the car.
            bool feedback = TryTurningContactorOn(3, clo, "ResumeCharging");   // 3 retries
            _log.Debug("ResumeCharging: Exited TryTurningContactorOn");

            // Turn contactor back on
            if (feedback)
            {
                _log.Debug("ResumeCharging: Feedback present");

                ChargingStatus = ChargingStatusEnum.Charging;

                // after some sucessefull retries we restart the charge
               _chargingTimer.Change(ChargingTimerInterval, ChargingTimerInterval);
               // Both timers are restarted because PauseCharging stopped _chargingTimer.
               _meterReadingTimer.Change(MeterReadingInterval, MeterReadingInterval);

               LcdHelper.TurnOnHalfScreenDisplay();
            }
            else
            {
                _log.Debug("ResumeCharging: No feedback");

                //Despite no current unlucky users may see us facing Feedback Error

                if (_modbusListener.GetCarReady(_chargingSpotIndex))
                {
                    _log.Debug("ResumeCharging: Car ready present");

                    // Car ready is present, so missing feedback is treated as a contactor error
                    // rather than a pause.
                    HandleErrorsInCharging(EventType.ErrFeedback,
                      "Could not resume charging because I cannot turn contactor on");
                }
                else
                {
                    _log.Debug("ResumeCharging: No car ready");

                    _log.Warn("Aborting ResumeCharging because we don't have CarReady. Pausing charging and waiting for CarReady...");
                    _isWaitingForCarReady = true;

                    // 2015.05.28. - ENGR00002268 - UI shows wrong information for second socket in 3P+1P
                    // Set the status to PausedByCable (that is what it is) instead of calling PauseCharging again.
                    ChargingStatus = ChargingStatusEnum.ChargingPaused;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Since the started HB sessions don't send errors via Modbus anymore, we need other ways of determining the TC's ability to charge.
    /// One way is by trying a few times to turn the contactor on, actually charging and getting no alert telegram.
    /// We try few times and then of no success we proceed with what we know now - an alert is sent, proper protection measures are taken.
    /// </summary>
    /// <param name="times"></param>
    /// <param name="lockTheSocket"></param>
    /// <param name="reason"></param>
    bool TryTurningContactorOn(int times, CableLocking lockTheSocket, string reason)
    {
      for (int iter = 0; iter < times; iter++)
      {
        // Either feedback state counts; if one is already present no TurnOn is sent. The log text
        // says all phases for both.
        if (((_socketControllerStates.FeedbackState == FeedbackStateEnum.AllOn)) ||
          ((_socketControllerStates.FeedbackState == FeedbackStateEnum.SomeOn)))
        {
          _log.Warn("#{0} Skipping TryTurningContactorOn ({1}) because we already have feedback on all phases",
                    Socket.SocketCode, reason);
          break;
        }

        Contactor.TurnOn(lockTheSocket, reason + ". Try " + (iter + 1));

        // Feedback is read right after TurnOn returns, with no wait.
        if ((_socketControllerStates.FeedbackState == FeedbackStateEnum.AllOn) ||
            (_socketControllerStates.FeedbackState == FeedbackStateEnum.SomeOn))
        {
          {
            var sw = StopwatchHistoryProvider.GetStopwatch();
            sw.AddEvent("Socket #" + this.Socket.SocketCode + " TryTurningContactorOn try #" +
                        (iter + 1) + " FEEDBACK ON!");
            _log.Debug("Stopwatch history:" + sw);
          }
          break;
        }

        // No pause after the last attempt; three attempts give at most two 500 ms pauses.
        if (iter + 1 < times)
        {
          // Added this check after we do not have to listen to CarReady in TC1 beacuse of the HBR1204,
          // and when in TC2 it was needed only once. 
          // In logs there's was retrials for that case without cable but with cleared CarReady.
          // There will still be retries in cases when the cable signal pin in temporarily removed,
          // until a response is sent from the station with new feedback or after a while of no response.
          if (!_modbusListener.GetIsCableInCar(_chargingSpotIndex))
          {
            // Retrying stops once the cable is no longer in the car.
            break;
          }
          Thread.Sleep(500);
        }
      }

      // Return feedback state
      return (((_socketControllerStates.FeedbackState == FeedbackStateEnum.AllOn) ||
        (_socketControllerStates.FeedbackState == FeedbackStateEnum.SomeOn)));
    }

    /// <summary>
    /// Pauses charging when the allowed charging current falls below the minimum current.
    /// </summary>
    void PauseCharging(MaximumCurrentSettings maxCurrentSettings)
    {
      string message = "";

      lock (_startStopChargingLock)
      {
        // Only a Charging socket is paused; EndedByStationWaitForCableUnplug reaches here from the
        // tick and only logs an error.
        if (ChargingStatus != ChargingStatusEnum.Charging)
          Utils.Error(_log, "PauseCharging was called, but there is no charging.");
        else
        {
          try
          {
            message = "Pausing charging...";
            Utils.Info(_log, message);

            bool success = false;

            CableLocking clo;
            clo = _requiresAuthentication ? CableLocking.Lock : CableLocking.Unlock;

            if (Contactor.TurnOff(clo, message))
              success = true;
            else
            {
              // Second turn-off attempt after 3 s; if it fails too, charging is stopped and the
              // status is not set to PausedByCable.
              Thread.Sleep(3000);
              if (Contactor.TurnOff(clo, message))
                success = true;
              else
              {
                message = "Could not turn contactor off when it was time to pause charging.";
                Utils.Error(_log, message);
                MonitoringHelper.SendEvent(EventType.ErrFeedback, Socket.SocketCode,
                  message, _chargingStatus);
                {
                  StopCharging(true);
                }
              }
            }

            if (success)
            {
              // Stopping the charging timer pairs with its restart in ResumeCharging.
              _chargingTimer.Change(Timeout.Infinite, Timeout.Infinite);
              ChargingStatus = ChargingStatusEnum.ChargingPaused;

              string messageMSG = string.Format("Max charging current ({0} A) < Min current ({1} A). DSM plan ",
                maxCurrentSettings.MaxCurrent, MinChSpotCurrent);
              if (maxCurrentSettings.PowerManagementType == PowerManagementTypeEnum.ServiceProviderPlan)
                messageMSG += "is in effect";
              else
                messageMSG += "is not used";

              MonitoringHelper.SendEvent(EventType.PausedChargingDueToPowerLimit, Socket.SocketCode,
                messageMSG, _chargingStatus);
            }

            // The current is set to 0 on both outcomes, including after StopCharging.
            SetMaxCurrent(0, "PauseCharging");

            message = "Charging paused.";
            Utils.Info(_log, message);
          }
          catch (Exception exc)
          {
            // Any exception while pausing leaves the socket in ChargerError.
            ChargingStatus = ChargingStatusEnum.HasErrors;
            _log.ErrorException("", exc);
          }
        }
      }
    }

    private bool _hasChargingSessionToResume;
    public bool HasChargingSessionToResume
    {
      get { return _hasChargingSessionToResume; }
      set { _hasChargingSessionToResume = value; }
    }

    /// <summary>
    /// This method is called when plug out is detected and stations are communicated what to do next.
    /// From here the charging spot timers are being stopped and then when apropriate the charging session is terminated
    /// or charging is stopped.
    /// </summary>
    public void CableUnplugged()
    {
      // 2015.05.22. - ENGR00001422 - Socket behavior on QA "SFA 1.0" test
      // Stop charging here instead of on next camble plug out detection
      // because when the station enters eco mode it stops detecting camble plug out until pressed F1.
      _cablePlugOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
      // StoppedCharging becomes NotCharging and ends the session; Charging or ChargingPaused becomes
      // StoppedCharging with StopCharging(true); EndedByStationWaitForCableUnplug or a wait for a car
      // that never got ready becomes StoppedCharging with StopCharging(false). Other statuses are
      // left as they are.
      lock (_startStopChargingLock)
      {
        if (ChargingStatus == ChargingStatusEnum.StoppedCharging)
        {
          ChargingStatus = ChargingStatusEnum.NotCharging;

          // 2014.07.28. CAN_SMI_R1-248: On remote command and timeout session should be ended immediately (event Session Ended)
          EndChargingSession(true);

          LcdHelper.TurnOnHalfScreenDisplay();
        }
        else if (ChargingStatus == ChargingStatusEnum.Charging ||
                 ChargingStatus == ChargingStatusEnum.ChargingPaused)
        {
          // 2015.05.28. - ENGR00002268 - UI shows wrong information for second socket in 3P+1P
          // The status has previously been set to PausedByCable somewhere above in ResumeCharging.

          ChargingStatus = ChargingStatusEnum.StoppedCharging;
          StopCharging(true);
        }
        else if (ChargingStatus == ChargingStatusEnum.EndedByStationWaitForCableUnplug ||
                 ChargingStatus == ChargingStatusEnum.WaitingForCarReady)
        {
          ChargingStatus = ChargingStatusEnum.StoppedCharging;
          StopCharging(false);
        }
      }
    }

    /// <summary>
    /// This timer is invoked as a delayed consequence of CablePlugedIn method execution.
    /// This is monitoring "plug-out" state on the spot that has been "touched" by user.
    /// </summary>
    void CablePluggedOutTimer_Tick(object state)
    {
      // Runs once: a cable still in the car is reported as a plug-in timeout, and the timer is
      // stopped either way.
      if (_modbusListener.GetIsCableInCar(_chargingSpotIndex))
      {
        MonitoringHelper.SendEvent(EventType.UserDidntUnplugVehicleAfterCharging, Socket.SocketCode, "", _chargingStatus);
      }
      _cablePlugOutTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }
    #endregion
    #region Other

    public void TakeOutOfOperation()
    {
      _log.Debug("TakeOutOfOperation on socket {0}", Socket.SocketCode);

      // A socket in error only gets the contactor off and unlocked, without the lock, and keeps
      // ChargerError.
      if (ChargingStatus == ChargingStatusEnum.HasErrors)
      {
        Contactor.TurnOff(CableLocking.Unlock, "TakeOutOfOperation when socket has errors");

        _log.Debug("Finished TakeOutOfOperation on socket {0} when socket has errors.", Socket.SocketCode);

        return;
      }

      lock (_startStopChargingLock)
      {
        // Only a Charging status calls StopCharging; any other status just gets the new status and
        // the contactor turned off.
        if (ChargingStatus == ChargingStatusEnum.Charging)
        {
          StopCharging(true);
        }

        // Turn off the contactor.
        ChargingStatus = ChargingStatusEnum.OutOfOrder;
        Contactor.TurnOff(CableLocking.Unlock, "TakeOutOfOperation");
      }

      _log.Debug("Finished TakeOutOfOperation on socket {0}", Socket.SocketCode);
    }

    #endregion
  }
}
