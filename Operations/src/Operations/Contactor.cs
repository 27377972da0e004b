/*
 * Drives one charging spot's contactor and cable lock by writing an output flags word to a single
 * Modbus register on the IEC 61851 slave, and turns contactor feedback changes into events.
 * Switching goes through ChangeContactorState, which writes the flags and then blocks until
 * feedback reaches the target or a timeout expires. Feedback arrives from a ModbusListener
 * callback (SetPinValueChanged or FeedbackChanged) and from CheckFeedbackState, which reads the
 * slave directly; both work through the shared SocketControllerStates. While a switch is pending,
 * _suppressEvents makes the callbacks set _resetEvent to wake the waiter instead of raising
 * events. _lastContactorOutput holds the last commanded flags, which lock changes and self-test
 * commands build on.
 */
using System.Threading;

using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{
    /// <summary>
    /// Event data for ContactorOff, carrying the value of _lastContactorOutput at the moment the
    /// event is raised.
    /// </summary>
    public class ContactorOffEventArgs : System.EventArgs
    {
        public ContactorOutputFlags LastContactorOutput { get; set; }
    }

    internal class Contactor : System.IDisposable
    {
        #region Enums
        /// <summary>
        /// Bit values that SendSelfTestCommand ORs into the current output flags before writing
        /// them.
        /// </summary>
        public enum SelfTestCommand : int
        {
            On = 0x10,
            Off = 0x20
        }
        #endregion

        #region Events
        public event System.EventHandler ContactorOn;
        /// <summary>
        /// Raised with a null EventArgs, so handlers must not read the second argument.
        /// </summary>
        private void OnContactorOn()
        {
            if (ContactorOn != null)
                ContactorOn(this, null);
        }

        public event System.EventHandler<ContactorOffEventArgs> ContactorOff;
        private void OnContactorOff(ContactorOutputFlags lastContactorOutput)
        {
            if (ContactorOff != null)
            {
                var ea = new ContactorOffEventArgs { LastContactorOutput = lastContactorOutput };
                ContactorOff(this, ea);
            }
        }

        public event System.EventHandler ContactorGainedAPhase;
        private void OnContactorGainedAPhase()
        {
            if (ContactorGainedAPhase != null)
                ContactorGainedAPhase(this, null);
        }

        public event System.EventHandler ContactorLostAPhase;
        private void OnContactorLostAPhase()
        {
            if (ContactorLostAPhase != null)
                ContactorLostAPhase(this, null);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Shared feedback tracker: CheckFeedbackState writes into it, and both listener callbacks
        /// and TurnOn/TurnOff read FeedbackState from it.
        /// </summary>
        public SocketControllerStates State { get; private set; }
        public ContactorOutputFlags LastContactorOutput => _lastContactorOutput;
        #endregion

        #region Variables
        /// <summary>
        /// In this class it is taken only around the final feedback read in TurnOn and TurnOff.
        /// </summary>
        object _lockFeedbackValue = new object();
        ContactorOutputFlags _lastContactorOutput = ContactorOutputFlags.None;  // last commanded contator output
        /// <summary>
        /// Set by a listener callback while events are suppressed and waited on by
        /// ChangeContactorState; being auto-reset, one Set releases one wait and then clears
        /// itself.
        /// </summary>
        System.Threading.AutoResetEvent _resetEvent = new System.Threading.AutoResetEvent(false);

        object _contactorStateLock = new object();
        /// <summary>
        /// True only for the duration of ChangeContactorState, including its wait; the finally
        /// block there clears it again.
        /// </summary>
        bool _suppressEvents = false;

        byte _slaveAddress = 0;
        ushort _setterRegister;
        ushort _IECFeedbackRegister = 0;
        ushort _IECFlagsRegister = 0;

        int _chargingSpotIndex;
        int _flagPosition;
        string _socketCode;
        Modbus _modbus = null;

        bool _isFeedbackRepresentedAsOneFlag;

        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        #endregion

        #region Client
        public Contactor(int chSpotIndex, string socketCode, ushort outputRegister, Modbus modbus, 
                         ModbusListener modbusListener, bool isChargingPowerThreePhase)
        {
            _modbus = modbus;
            _setterRegister = outputRegister;
            _slaveAddress = ChStatSettings.Current.IEC61851SlaveNumber;
            _chargingSpotIndex = chSpotIndex;
            _socketCode = socketCode;
            _IECFeedbackRegister = ChStatSettings.Current.IECAdditionalStatusRegister;
            _IECFlagsRegister = ChStatSettings.Current.ChSpotInputRegister;
            // Index into the two-byte register read in CheckFeedbackState: spot 0 uses byte 1 and
            // every other spot uses byte 0, e.g. chSpotIndex 1 gives byte 0.
            _flagPosition = chSpotIndex == 0 ? 1 : 0;
            _isFeedbackRepresentedAsOneFlag = modbusListener.IsFeedbackRepresentedAsOneFlag;
            State = new SocketControllerStates(isChargingPowerThreePhase, socketCode);

            // Clears all output flags at startup, retrying once; a failed write is only logged and
            // construction still completes.
            try
            {
                ushort commandZero = 0x00;
                bool success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, commandZero);
                if (success == false)
                {
                    success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, commandZero);
                    if (success == false)
                        _log.Error("#{0} Contactor's PresetSingleRegister failed while trying to initialize it", _socketCode);
                }

            }
            catch (System.Exception ex)
            {
                _log.ErrorException("", ex);
            }
            LcdHelper.ReinitializeLcdDisplay();

            // Listener callback follows the feedback format: single-flag feedback goes to
            // SetPinValueChanged, otherwise the state-transition logic in FeedbackChanged is used.
            if (modbusListener.IsFeedbackRepresentedAsOneFlag)
                modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.PhaseSeq, SetPinValueChanged);
            else
                modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.PhaseSeq, FeedbackChanged);
        }
        #endregion

        #region Public
        /// <summary>
        /// Does not compare against a previous state; every unsuppressed call raises ContactorOn
        /// for AllOn and ContactorOff for anything else, so SomeOn is reported as off. It reads
        /// State as already updated and does no Modbus read of its own.
        /// </summary>
        public void SetPinValueChanged(object notUsed)
        {
            _log.Debug("#" + _socketCode + " SetPinValueChanged FeedbackState = " + State.FeedbackState);
            if (_suppressEvents == true)
            {
                _resetEvent.Set();
            }
            else
            {
                if (State.FeedbackState == FeedbackStateEnum.AllOn)
                    OnContactorOn();
                else
                    OnContactorOff(_lastContactorOutput);
            }
        }

        /// <summary>
        /// Takes the previous and new feedback from State and raises an event only on a change. An
        /// unchanged state returns before the suppression check, so a pending ChangeContactorState
        /// is not woken and waits out its timeout.
        /// </summary>
        public void FeedbackChanged(object notUsed)
        {
            FeedbackStateEnum newFeedbackState, previousFeedbackState;
            State.GetFeedbackState(out previousFeedbackState, out newFeedbackState);
            _log.Debug("#{0} FeedbackChanged was called with new value: newFeedbackState: {1} (previousFeedbackState: {2})",
                _socketCode, newFeedbackState.ToString(), previousFeedbackState.ToString());

            if (previousFeedbackState == newFeedbackState)
            {
                _log.Debug("#{0} FeedbackChanged: previousFeedbackState == newFeedbackState", _socketCode);
                return;
            }

            if (_suppressEvents == true)
            {
                _log.Debug("#{0} FeedbackChanged: events are suppressed. _resetEvent.Set();", _socketCode);
                _resetEvent.Set();
                return;
            }

            // Maps each transition to one event, e.g. AllOn to SomeOn raises ContactorLostAPhase,
            // AllOff to SomeOn raises ContactorGainedAPhase, and SomeOn to AllOn raises
            // ContactorOn.
            switch (previousFeedbackState)
            {
                case FeedbackStateEnum.AllOn:
                    if (newFeedbackState == FeedbackStateEnum.AllOff)
                        OnContactorOff(_lastContactorOutput);
                    else if (newFeedbackState == FeedbackStateEnum.SomeOn)
                        OnContactorLostAPhase();
                    break;
                case FeedbackStateEnum.AllOff:
                    if (newFeedbackState == FeedbackStateEnum.AllOn)
                        OnContactorOn();
                    else if (newFeedbackState == FeedbackStateEnum.SomeOn)
                        OnContactorGainedAPhase();
                    break;
                case FeedbackStateEnum.SomeOn:
                    if (newFeedbackState == FeedbackStateEnum.AllOff)
                        OnContactorOff(_lastContactorOutput);
                    else if (newFeedbackState == FeedbackStateEnum.AllOn)
                        OnContactorOn();
                    break;
                default:
                    _log.Error("#{0} Unknown previousFeedbackState: {1}", _socketCode, previousFeedbackState.ToString());
                    break;
            }
        }

        /// <summary>
        /// Waits up to 3000 ms for feedback and counts SomeOn as success as well as AllOn.
        /// Re-entering _contactorStateLock inside ChangeContactorState works because Monitor locks
        /// are reentrant on the same thread.
        /// </summary>
        public bool TurnOn(CableLocking lockTheSocket, string reason)
        {
            lock (_contactorStateLock)
            {
                bool socketLock = lockTheSocket == CableLocking.Lock;
                _log.Debug("Contactor.TurnOn socketLock=" + socketLock);
                // Exceptions from ChangeContactorState are not caught there, so they propagate out
                // of TurnOn.
                ChangeContactorState(true, socketLock, 3000, reason);
                LcdHelper.ReinitializeLcdDisplay();
                lock (_lockFeedbackValue)
                {
                    if (State.FeedbackState == FeedbackStateEnum.AllOn || State.FeedbackState == FeedbackStateEnum.SomeOn)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Allows a longer 9000 ms wait than TurnOn, and returns true only when feedback ends
        /// AllOff.
        /// </summary>
        public bool TurnOff(CableLocking lockTheSocket, string reason)
        {
            lock (_contactorStateLock)
            {
                _log.Info("#{0} Turning contactor off... socketLocking: {1} reason: {2}", _socketCode, lockTheSocket, reason);
                bool socketLock = lockTheSocket == CableLocking.Lock;
                ChangeContactorState(false, socketLock, 9000, reason);
                LcdHelper.ReinitializeLcdDisplay();
                lock (_lockFeedbackValue)
                {
                    _log.Info("#{0} Turning contactor off ended, feedback state now: {1}", _socketCode, State.FeedbackState.ToString());
                    if (State.FeedbackState == FeedbackStateEnum.AllOff)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Replaces the output flags rather than adding to them, so any ContactorOn bit is dropped
        /// and only SignalCarToGetReady plus one lock bit remain. There is no retry and no feedback
        /// wait; an exception returns false.
        /// </summary>
        public bool SignalCarToGetReady(CableLocking lockTheSocket)
        {
            lock (_contactorStateLock)
            {
                try
                {
                    bool socketLock = lockTheSocket == CableLocking.Lock;
                    _lastContactorOutput = ContactorOutputFlags.SignalCarToGetReady;
                    if (socketLock)
                        _lastContactorOutput |= ContactorOutputFlags.LockCableInSocket;
                    else
                        _lastContactorOutput |= ContactorOutputFlags.UnlockCableInSocket;
                    _log.Info("#{0} ContactorFlags: {1} (SignalCarToGetReady) socketLock: {2}", _socketCode,
                        System.Convert.ToString((int)_lastContactorOutput, 2), socketLock);
                    ushort command = (ushort)_lastContactorOutput;
                    var success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, command);
                    if (success == false)
                    {
                        _log.Error("#{0} Contactor's SignalCarToGetReady failed.", _socketCode);
                    }
                    return success;
                }
                catch (System.Exception ex)
                {
                    _log.ErrorException("", ex);
                }
                return false;
            }
        }


        /// <summary>
        /// Switches the contactor and blocks until the target feedback is seen or waitingMs passes;
        /// the caller then reads State itself to decide success.
        /// </summary>
        private void ChangeContactorState(bool shouldContactorTurnOn, bool socketLock, int waitingMs, string reason)
        {
            lock (_contactorStateLock)
            {
                try
                {
                    FeedbackStateEnum currentFeedbackState;
                    ushort command;
                    System.Diagnostics.Stopwatch waitingTime;
                    bool success, feedbackStateCheckSuccess, waitForFeedbackStateToChange = true;

                    // Set before the write so that a feedback callback fired by this command wakes
                    // the waiter below instead of raising public events.
                    _suppressEvents = true;
                    // Built from None, so earlier bits such as SignalCarToGetReady are cleared;
                    // e.g. turning on with socketLock false yields ContactorOn |
                    // UnlockCableInSocket.
                    _lastContactorOutput = ContactorOutputFlags.None;
                    if (shouldContactorTurnOn)
                        _lastContactorOutput = ContactorOutputFlags.ContactorOn;
                    if (socketLock)
                        _lastContactorOutput |= ContactorOutputFlags.LockCableInSocket;
                    else
                        _lastContactorOutput |= ContactorOutputFlags.UnlockCableInSocket;

                    _log.Info("#{0} ChangeContactorState flags to {1}, wait time: {2}ms, reason: {3} socketLock: {4}",
                        _socketCode, System.Convert.ToString((int)_lastContactorOutput, 2).PadLeft(8, '0'), waitingMs, reason, socketLock);
                    command = (ushort)_lastContactorOutput;

                    // Cleared before the write so a Set left over from an earlier callback cannot
                    // end this wait early.
                    _resetEvent.Reset();
                    success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, command);
                    if (success == true)
                    {
                        // Reads feedback right after the write; if it is already at the target,
                        // the wait is skipped entirely.
                        feedbackStateCheckSuccess = CheckFeedbackState("ChangeContactorState",  out currentFeedbackState);
                        if (feedbackStateCheckSuccess == true)
                        {
                            if (shouldContactorTurnOn == true && State.FeedbackState == FeedbackStateEnum.AllOn)
                                waitForFeedbackStateToChange = false;
                            else if (shouldContactorTurnOn == false && State.FeedbackState == FeedbackStateEnum.AllOff)
                                waitForFeedbackStateToChange = false;
                        }

                        if (waitForFeedbackStateToChange == true)
                        {
                            //wait for response till timeout
                            _log.Debug("#{0} ChangeContactorState waiting for feedback to change", _socketCode);

                            waitingTime = new System.Diagnostics.Stopwatch();
                            waitingTime.Start();
                            // Returns on the first callback Set or at the timeout; the outcome is
                            // not checked here, because TurnOn and TurnOff judge success from
                            // State afterwards.
                            _resetEvent.WaitOne(waitingMs, false);
                            waitingTime.Stop();

                            _log.Debug("#{0} ChangeContactorState finished waiting for feedback to change (actual waiting time: {1} ms)",
                                _socketCode, waitingTime.ElapsedMilliseconds);
                        }
                    }
                    else
                    {
                        // A failed write skips the wait, leaving State at its previous value for
                        // the caller's check.
                        _log.Error("#{0} Contactor's PresetSingleRegister failed while trying to turn it {1}",
                            _socketCode, shouldContactorTurnOn ? "ON" : "OFF");
                    }
                }
                finally
                {
                    // Runs even if an exception escapes, so events are never left suppressed.
                    _suppressEvents = false;
                }
            }
        }

        /// <summary>
        /// Keeps all other output bits and swaps only the lock pair; e.g. ContactorOn |
        /// UnlockCableInSocket becomes ContactorOn | LockCableInSocket when locking.
        /// </summary>
        public bool ChangeCableLocking(bool lockTheCable)
        {
            bool successful = false;

            lock (_contactorStateLock)
            {
                try
                {
                    var flagsPrevious = _lastContactorOutput;
                    if (lockTheCable)
                    {
                        _lastContactorOutput |= ContactorOutputFlags.LockCableInSocket;
                        _lastContactorOutput = _lastContactorOutput & ~ContactorOutputFlags.UnlockCableInSocket;
                    }
                    else
                    {
                        _lastContactorOutput = _lastContactorOutput & ~ContactorOutputFlags.LockCableInSocket;
                        _lastContactorOutput |= ContactorOutputFlags.UnlockCableInSocket;
                    }
                    _log.Info("#{0} ChangeCableLocking (contactor flags) from {1} to {2}", 
                        _socketCode, 
                        System.Convert.ToString((int)flagsPrevious, 2).PadLeft(8, '0'),
                        System.Convert.ToString((int)_lastContactorOutput, 2).PadLeft(8, '0'));
                    ushort command = (ushort)_lastContactorOutput;

                    // Up to three writes; every failed write, including the last, is followed by a
                    // 100 ms pause.
                    for (int i = 0; i < 3; i++) //this was added because after the locking motor performs fully there will be no response to an attempt to lock it again, unless we wait a little bit 
                    {
                        successful = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, command);
                        if (successful == true)
                            break;
                        else
                            Thread.Sleep(100);
                    }

                    if (successful == false)
                    {
                        _log.Error("#{0} ChangeCableLocking failed while trying to {1}", _socketCode, lockTheCable ? "LOCK" : "UNLOCK");
                    }
                }
                catch (System.Exception ex)
                {
                    _log.ErrorException("", ex);
                }
            }

            return successful;
        }

        /// <summary>
        /// ORs the command into a copy of the current flags without storing it in
        /// _lastContactorOutput, so the next write by another method leaves the self-test bit out.
        /// </summary>
        public bool SendSelfTestCommand(SelfTestCommand command)
        {
            bool success = false;
            lock (_contactorStateLock)
            {
                try
                {
                    ushort commandSelfTest = (ushort)_lastContactorOutput;
                    commandSelfTest = (ushort)(commandSelfTest | (byte)command);
                    _log.Info("#{0} command to IEC {1}", _socketCode, System.Convert.ToString((int)commandSelfTest, 2).PadLeft(8, '0'));
                    success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, commandSelfTest);
                    if (success == false)
                    {
                        // Seldom, the Preset Single Register fails to 
                        // execute the first time, thus we have to retry once more
                        // (also added a delay between them)
                        System.Threading.Thread.Sleep(50);
                        success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, commandSelfTest);
                        if (success == false)
                        {
                            _log.Error("#{0} SendSelfTestCommand failed. ", _socketCode);
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    _log.ErrorException("", ex);
                }
            }

            return success;
        }

        /// <summary>
        /// Reads this spot's feedback straight from the slave, updates State and returns the
        /// resulting state. The read must return exactly two bytes (one register); otherwise State
        /// is left unchanged and the error is logged.
        /// </summary>
        public bool CheckFeedbackState(string caller, out FeedbackStateEnum feedbackState)
        {
            byte[] readValues = null;
            bool success = false;
            bool readSuccess = false;
            System.Diagnostics.Stopwatch currentTime = new System.Diagnostics.Stopwatch();
            // Single-flag mode reads the shared input-flags register and reduces it to one bit;
            // otherwise the additional status register byte is handed to State as a whole.
            if (_isFeedbackRepresentedAsOneFlag)
            {
                _modbus.ReadRegistersSlower(_slaveAddress, _IECFlagsRegister, 1, ref readValues);
                currentTime.Start(); //IMPORTANT: start timer after reading modbus request has finished

                if (readValues != null && readValues.Length == 2)
                {
                    var flags = readValues[_flagPosition];
                    // Bit 3 of this spot's byte is read as the feedback flag.
                    var hasFeedback = (flags & ModbusListener.FeedbackFlag) == ModbusListener.FeedbackFlag;
                    State.SetFeedbackState(hasFeedback, currentTime);
                    success = true;
                }
                else
                    success = false;
            }
            else
            {
                readSuccess = _modbus.ReadRegistersSlower(_slaveAddress, _IECFeedbackRegister, 1, ref readValues);
                currentTime.Start(); //IMPORTANT: start timer after reading modbus request has finished

                if (readSuccess && readValues != null && readValues.Length == 2)
                {
                    var flags = readValues[_flagPosition];
                    // The full byte for this spot goes to State, which derives AllOn, SomeOn or
                    // AllOff from it.
                    State.SetFeedbackState(flags, currentTime);
                    success = true;
                }
                else
                    success = false;
            }

            if (success == false)
            {
                string valueRead;
                if (readSuccess == false)
                    valueRead = "failure in modbus communication";
                else if (readValues == null)
                    valueRead = "null";
                else
                    valueRead = readValues.Length + " bytes";
                _log.Error("#{0}: CheckFeedbackState (called by {1}) expected to receive two bytes from IEC, but got {2}",
                    _socketCode, caller, valueRead);
            }

            // On a failed read this is the last known state, not a fresh one.
            feedbackState = State.FeedbackState;
            return success;
        }

        /// <summary>
        /// Sign the output relay so that the IEC 61851 can check the function of the contactors.
        /// </summary>
        public bool SendContactorWeldingSignal()
        {
            // Writes the literal 0x80 as the whole register word, replacing all other flags
            // without updating _lastContactorOutput and without taking _contactorStateLock.
            _log.Info("#{0} Sending Contactor Welding command to IEC...", _socketCode);
            bool success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, 0x80);
            if (success == true)
                _log.Info("Contactor Welding command sent successfully");
            else
                _log.Error("Could not send Contactor Welding command");
            return success;
        }
        #endregion

        #region Destructors
        // create a flag to detect redundant calls
        private bool _disposed = false;

        /// <summary>
        /// Explicit disposal closes the wait handle and suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Finalizer path closes _resetEvent if Dispose was never called.
        /// </summary>
        ~Contactor()
        {
            Dispose(false);
        }


        /// <summary>
        /// _disposed guards against closing the handle twice when Dispose is called more than once
        /// or the finalizer runs after it.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // only dispose our resources if we haven't already done so
            if (!_disposed)
            {
                _resetEvent.Close();
                _disposed = true;
            }

            if (disposing)
            {
                System.GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
