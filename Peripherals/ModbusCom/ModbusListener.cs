/*
 * Polls two Modbus slaves on one background thread every 250 ms: the IEC 61851 socket controller
 * (one flag byte per socket, plus a feedback register on newer controllers) and the I/O controller
 * (digital inputs and temperature). Each round compares the new bytes with the ones kept from the
 * last successful read and queues the matching subscriptions on the thread pool. A separate 5 s
 * timer reads each registered meter's current and checks it against the limit set for its socket.
 * All values shared by the poll thread, the timer and outside callers sit behind one lock. Create
 * must run before Get, and registrations should come before Start so the first values reach them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Polls the IEC 61851 socket controller and the I/O controller over Modbus, keeps what they report and calls the
    /// registered WaitCallbacks (on the thread pool) when a value they watch changes. A callback whose method carries
    /// [ModbusCallback(ReadFirstValue = true)] also gets the first value read. While the registered meters' contactors
    /// are on, it checks their current against the maximum allowed current.
    /// </summary>
    public class ModbusListener
    {
        public enum IECFlagType
        {
            /// <summary>Cable in car; the callback gets a bool.</summary>
            CableInCar = CableInCarFlag,
            /// <summary>Car ready; the callback gets a bool.</summary>
            CableInCarRequestEnd = CarReadyFlag,
            /// <summary>Contactor feedback; the callback gets the socket's feedback byte.</summary>
            PhaseSeq = FeedbackFlag
        }

        public enum FakingIecProblemsEnum
        {
            None,
            /// <summary>Every IEC poll counts as failed without asking the controller.</summary>
            Async
        }

        /// <summary>
        /// Passed to per-socket reset callbacks; both values hold that socket's flag byte, and
        /// FlagsBeforeReset is 0 on the very first read because nothing was stored yet.
        /// </summary>
        public class IecResetParameters
        {
            public short FlagsBeforeReset { get; set; }
            public short FlagsAfterReset { get; set; }
        }

        // A socket's byte in register ChSpotInputRegister (socket 1 low byte, socket 2 high byte).
        public const byte CableInStationFlag = 0x01;
        /// <summary>
        /// The remaining socket flags; PollIec tests them against the socket's byte to detect edges
        /// between consecutive successful polls.
        /// </summary>
        public const byte CableInCarFlag = 0x02;
        public const byte CarReadyFlag = 0x04;
        /// <summary>Contactor feedback on controllers that report it as this one flag (IsFeedbackRepresentedAsOneFlag).</summary>
        public const byte FeedbackFlag = 0x08;
        /// <summary>
        /// Only looked at while CarReadyFlag is set; it decides between SinglePhase and ThreePhase.
        /// </summary>
        public const byte SinglePhaseCarFlag = 0x10;
        /// <summary>
        /// Logged and raised as IECError only on its rising edge, so a fault that stays set is
        /// reported once.
        /// </summary>
        public const byte SocketFaultFlag = 0x20;
        /// <summary>Controllers older than this version (third version byte) have no feedback register.</summary>
        public const byte FirstIecVersionWithFeedbackRegister = 2;

        // I/O controller: register 2 inputs (low byte) and outputs (high byte), register 3 temperature in degrees C.
        public const ushort IoInputsRegister = 2;
        /// <summary>
        /// Bits of the I/O controller's low input byte; a change in Input1 or Input2 notifies the
        /// input-limit callbacks.
        /// </summary>
        public const byte Input1 = 0x01;
        public const byte Input2 = 0x02;
        public const byte ProtectionTrippingInput = 0x04;
        public const byte PowerLostInput = 0x08;

        /// <summary>
        /// Sizes every per-socket array; each socket owns one byte of the IEC flag register.
        /// </summary>
        private const int NrOfSockets = 2;
        /// <summary>
        /// The wait on the stop event between rounds, so Stop is noticed within this time.
        /// </summary>
        private const int PollIntervalMs = 250;
        /// <summary>An answer after this many failed polls means the controller was reset or cut off: reset callbacks run.</summary>
        private const int IecResetAfterFailedPolls = 3;
        /// <summary>
        /// Compared with ==, so IECError is raised once per outage, on the 20th failed poll in a
        /// row, and again only after a success has reset the count.
        /// </summary>
        private const int IecErrorAfterFailedPolls = 20;
        /// <summary>
        /// First delay and period of the meter timer armed in Start.
        /// </summary>
        private const int MeterCheckIntervalMs = 5000;
        /// <summary>
        /// Compared with == after incrementing, so ErrorReadingCurrent is queued once, on the third
        /// failed read in a row, until a good read or a skipped check resets the count.
        /// </summary>
        private const int FailedCurrentReadsBeforeError = 3;
        /// <summary>
        /// Allowed current is (set maximum + own usage) times this; e.g. 16 A set and 0.5 A own
        /// usage give 19.8 A.
        /// </summary>
        private const float CurrentTooHighFactor = 1.2f;

        /// <summary>
        /// Index is the socket (or -1 for station-wide); ReadFirstValue is copied from the
        /// callback's ModbusCallbackAttribute when it is registered.
        /// </summary>
        private class Subscription
        {
            public int Index;
            public WaitCallback Callback;
            public bool ReadFirstValue;
        }

        /// <summary>
        /// FailedReads is changed only inside CheckMeters, which the _isCheckingMeters guard keeps
        /// to one run at a time.
        /// </summary>
        private class MeterCheck
        {
            public IMeterReadingManager Manager;
            public string SocketCode;
            public WaitCallback CurrentTooHigh, ErrorReadingCurrent;
            public bool EnableMaxCurrentChecking, IsDlms;
            public float OwnUsageA;
            public int OwnUsagePhase;
            public SocketControllerStates States;
            public int FailedReads;
        }

        /// <summary>
        /// _instance is set once under _lockInstance by Create.
        /// </summary>
        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static readonly object _lockInstance = new object();
        private static ModbusListener _instance;

        /// <summary>
        /// Rewritten with each socket's feedback byte on every successful IEC poll.
        /// </summary>
        public static byte[] selfTestFeedbackData = new byte[NrOfSockets];

        private readonly Modbus _modbus;
        /// <summary>
        /// Guards the subscription lists, the polled values and the counters that the poll thread,
        /// the meter timer and public callers share.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<Subscription> _carReadyCalls = new List<Subscription>();
        private readonly List<Subscription> _cableInCarCalls = new List<Subscription>();
        private readonly List<Subscription> _feedbackCalls = new List<Subscription>();
        private readonly List<Subscription> _iecResetCalls = new List<Subscription>();
        private readonly List<Subscription> _iecResetStationCalls = new List<Subscription>();
        private readonly List<Subscription> _singlePhaseCalls = new List<Subscription>();
        private readonly List<Subscription> _inputLimitCalls = new List<Subscription>();
        private readonly List<Subscription> _rcdCalls = new List<Subscription>();
        private readonly List<MeterCheck> _meters = new List<MeterCheck>();
        /// <summary>
        /// Filled by AddMeterReadingManager; sockets left null get no feedback state updates from
        /// PollIec.
        /// </summary>
        private readonly SocketControllerStates[] _socketStates = new SocketControllerStates[NrOfSockets];
        /// <summary>
        /// A socket with no entry or with 0 is skipped by CheckMeters.
        /// </summary>
        private readonly Dictionary<string, ushort> _maxCurrents = new Dictionary<string, ushort>();
        /// <summary>
        /// Its WaitOne is also the poll loop's sleep, so one Set ends the wait and the loop
        /// together.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Created stopped; only Start arms it and Stop disarms it.
        /// </summary>
        private readonly Timer _meterTimer;
        private Thread _thread;
        /// <summary>
        /// Prevents timer callbacks from overlapping when a meter check takes longer than the timer
        /// period.
        /// </summary>
        private bool _isCheckingMeters;
        private bool _initializationComplete;
        private string _iecVersion;

        private bool _hasReadIec;
        /// <summary>
        /// The whole flag register as a short from the last successful read, handed out by
        /// GetIecReadingStatus.
        /// </summary>
        private short _iecFlags;
        private readonly byte[] _socketFlags = new byte[NrOfSockets];
        private readonly byte[] _feedback = new byte[NrOfSockets];
        private readonly CarPhasesEnum[] _carPhases = new CarPhasesEnum[NrOfSockets];
        /// <summary>
        /// Consecutive failed IEC polls; set back to 0 by each success, after the reset check has
        /// used it.
        /// </summary>
        private int _failedIecReadings;
        private DateTime? _lastFailedPoll, _lastSuccessfulPoll;
        private bool _hasReadIo;
        private byte _inputs;
        /// <summary>
        /// Consecutive failed I/O polls; a success sets it back to 0.
        /// </summary>
        private int _ioBadReadings;
        /// <summary>
        /// Stays null until the inputs show PowerLostInput going from set to clear.
        /// </summary>
        private Stopwatch _ioRegainedPower;
        private int _iecPollsOk, _iecPollsFailed, _ioPollsOk, _ioPollsFailed, _callbacks;

        /// <summary>
        /// Only the first call builds the listener; later calls return it and ignore their modbus
        /// argument.
        /// </summary>
        public static ModbusListener Create(Modbus modbus)
        {
            lock (_lockInstance)
            {
                if (_instance == null)
                    _instance = new ModbusListener(modbus);
                return _instance;
            }
        }

        /// <summary>
        /// Null until Create has run.
        /// </summary>
        public static ModbusListener Get()
        {
            return _instance;
        }

        /// <summary>
        /// The version is read once here; if the read fails, _iecVersion stays null and
        /// IsFeedbackRepresentedAsOneFlag stays false, so the feedback register is polled.
        /// </summary>
        private ModbusListener(Modbus modbus)
        {
            _modbus = modbus;
            _meterTimer = new Timer(CheckMeters, null, Timeout.Infinite, Timeout.Infinite);
            byte v1 = 0, v2 = 0, v3 = 0, v4 = 0;
            if (_modbus.GetRawVersionOfSlave(ChStatSettings.Current.IEC61851SlaveNumber, ref v1, ref v2, ref v3, ref v4))
            {
                _iecVersion = string.Format("{0}.{1}.{2}.{3}", v1, v2, v3, v4);
                IsFeedbackRepresentedAsOneFlag = v3 < FirstIecVersionWithFeedbackRegister;
            }
            _log.Info("ModbusListener: IEC controller version {0}, feedback as one flag: {1}", _iecVersion, IsFeedbackRepresentedAsOneFlag);
        }

        /// <summary>Digital inputs of the I/O controller (Input1, Input2, ProtectionTrippingInput, PowerLostInput).</summary>
        public static byte DigitalIOValues { get; private set; }

        /// <summary>
        /// Any value but None makes PollIec skip the bus reads and count the round as failed.
        /// </summary>
        public FakingIecProblemsEnum FakeIecProblems { get; set; }
        /// <summary>True while the listener runs and its last IEC poll succeeded.</summary>
        public bool AreIECFlagsUpToDate { get; private set; }
        public bool IsFeedbackRepresentedAsOneFlag { get; private set; }
        /// <summary>While true no callback is called and no event raised.</summary>
        public bool IsStationOutOfOrder { get; set; }
        /// <summary>Degrees C measured by the I/O controller; null until read.</summary>
        public short? Temperature { get; private set; }

        /// <summary>
        /// Both events go through Raise, which drops them until InitializationComplete and while
        /// the station is out of order.
        /// </summary>
        public event EventHandler IECError;
        public event EventHandler PowerLossDetected;

        /// <summary>
        /// PhaseSeq selects the feedback list, CableInCar the cable list, and any other value the
        /// car-ready list.
        /// </summary>
        public void AddIECFlag(int chSpotIndex, IECFlagType flagType, WaitCallback callback)
        {
            Add(flagType == IECFlagType.PhaseSeq ? _feedbackCalls : flagType == IECFlagType.CableInCar ? _cableInCarCalls : _carReadyCalls,
                chSpotIndex, callback);
        }

        /// <summary>
        /// Called for the socket on the first read and when the controller answers after at least
        /// three failed polls, with an IecResetParameters.
        /// </summary>
        public void AddIecResetMethodCall(int chSpotIndex, WaitCallback callback)
        {
            Add(_iecResetCalls, chSpotIndex, callback);
        }

        /// <summary>
        /// Stored with index -1 and notified with a null value once per reset, after every socket's
        /// callbacks.
        /// </summary>
        public void AddIecResetStationMethodCall(WaitCallback callback)
        {
            Add(_iecResetStationCalls, -1, callback);
        }

        /// <summary>
        /// The single-phase callback gets a CarPhasesEnum per socket; the input-limit callback gets
        /// the raw inputs byte and, since PollIo notifies with -1, runs for every registered
        /// socket.
        /// </summary>
        public void AddSetCurrentMethodsCalls(int chSpotIndex, WaitCallback setSinglePhaseCurrent, WaitCallback setCurrentOnInputLimit)
        {
            Add(_singlePhaseCalls, chSpotIndex, setSinglePhaseCurrent);
            Add(_inputLimitCalls, chSpotIndex, setCurrentOnInputLimit);
        }

        /// <summary>
        /// Notified with -1 from PollIo, so every registered socket's callback gets a byte 1 while
        /// ProtectionTrippingInput is set and 0 otherwise.
        /// </summary>
        public void AddRCDAndTripAutoreclosureCall(int chSpotIndex, WaitCallback callback)
        {
            Add(_rcdCalls, chSpotIndex, callback);
        }

        /// <summary>
        /// chSpotIndex must be 0 or 1 to index _socketStates; the states object also lets
        /// CheckMeters skip sockets whose contactors are all off.
        /// </summary>
        public void AddMeterReadingManager(IMeterReadingManager manager, string socketCode, int chSpotIndex, WaitCallback currentTooHigh,
            WaitCallback errorReadingCurrent, bool enableMaxCurrentChecking, float ownUsageA, int ownUsagePhase, bool isDlms,
            bool isThreePhase, SocketControllerStates socketControllerStates)
        {
            lock (_lock)
            {
                _socketStates[chSpotIndex] = socketControllerStates;
                _meters.Add(new MeterCheck
                {
                    Manager = manager, SocketCode = socketCode, CurrentTooHigh = currentTooHigh, ErrorReadingCurrent = errorReadingCurrent,
                    EnableMaxCurrentChecking = enableMaxCurrentChecking, OwnUsageA = ownUsageA, OwnUsagePhase = ownUsagePhase,
                    IsDlms = isDlms, States = socketControllerStates
                });
            }
        }

        /// <summary>
        /// These getters return values from the last successful poll; before the first one every
        /// flag reads as clear.
        /// </summary>
        public CarPhasesEnum GetCarPhases(int chSpotIndex)
        {
            lock (_lock) return _carPhases[chSpotIndex];
        }

        public bool GetCarReady(int chSpotIndex)
        {
            lock (_lock) return (_socketFlags[chSpotIndex] & CarReadyFlag) != 0;
        }

        public bool GetIsCableInCar(int chSpotIndex)
        {
            lock (_lock) return (_socketFlags[chSpotIndex] & CableInCarFlag) != 0;
        }

        public bool IsCableInStation(int chSpotIndex)
        {
            lock (_lock) return (_socketFlags[chSpotIndex] & CableInStationFlag) != 0;
        }

        /// <summary>
        /// Both values are taken under one lock so they come from the same poll round.
        /// </summary>
        public void GetIecReadingStatus(ref short flags, ref int nrOfFailedReadings)
        {
            lock (_lock)
            {
                flags = _iecFlags;
                nrOfFailedReadings = _failedIecReadings;
            }
        }

        /// <summary>
        /// Retries the read when the constructor could not get the version; only the string is
        /// updated here.
        /// </summary>
        public string GetIecVersion()
        {
            if (_iecVersion == null)
            {
                byte v1 = 0, v2 = 0, v3 = 0, v4 = 0;
                if (_modbus.GetRawVersionOfSlave(ChStatSettings.Current.IEC61851SlaveNumber, ref v1, ref v2, ref v3, ref v4))
                    _iecVersion = string.Format("{0}.{1}.{2}.{3}", v1, v2, v3, v4);
            }
            return _iecVersion ?? "unknown";
        }

        /// <summary>Consecutive failed reads of the I/O controller.</summary>
        public int GetIoBadReadingsCount()
        {
            lock (_lock) return _ioBadReadings;
        }

        /// <summary>Milliseconds since the I/O controller reported mains power back; long.MaxValue if it never lost it.</summary>
        public long GetIoRegainedPowerMs()
        {
            // The stopwatch runs from the latest power-back edge, so a new loss and return restart
            // it.
            lock (_lock) return _ioRegainedPower == null ? long.MaxValue : _ioRegainedPower.ElapsedMilliseconds;
        }

        /// <summary>PowerLossDetected and IECError are raised only from now on, when the station can handle them.</summary>
        public void InitializationComplete()
        {
            _initializationComplete = true;
        }

        /// <summary>
        /// Null until the first failed or successful poll respectively.
        /// </summary>
        public DateTime? LastFailedSocketControllerPoll()
        {
            lock (_lock) return _lastFailedPoll;
        }

        public DateTime? LastSucessfulSocketControllerPoll()
        {
            lock (_lock) return _lastSuccessfulPoll;
        }

        /// <summary>
        /// Read by CheckMeters on its next run; 0 turns the check off for that socket.
        /// </summary>
        public void SetMaximumAllowedCurrent(string socketCode, ushort maxCurrent)
        {
            lock (_lock) _maxCurrents[socketCode] = maxCurrent;
        }

        /// <summary>
        /// A second call while running does nothing; resetting the stop event lets a stopped
        /// listener start again.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_thread != null)
                    return;
                _stopEvent.Reset();
                _thread = new Thread(Poll);
                _thread.IsBackground = true;
                _thread.Name = "ModbusListener";
                _thread.Start();
                // The first meter check runs 5 s after starting.
                _meterTimer.Change(MeterCheckIntervalMs, MeterCheckIntervalMs);
            }
            _log.Info("ModbusListener started");
        }

        /// <summary>
        /// _thread is cleared under the lock so a second Stop returns early; the join happens
        /// outside the lock because the poll thread takes _lock to finish its round, and is skipped
        /// on the poll thread itself, which would otherwise wait on itself.
        /// </summary>
        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                _thread = null;
                AreIECFlagsUpToDate = false;
                _meterTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            if (thread == null)
                return;
            _stopEvent.Set();
            if (thread != Thread.CurrentThread)
                thread.Join(5000);
            _log.Info("ModbusListener stopped");
        }

        public void WriteStatistics()
        {
            lock (_lock)
                _log.Info("ModbusListener: IEC polls ok {0} failed {1} (now {2} failed in a row), I/O polls ok {3} failed {4}, callbacks {5}",
                    _iecPollsOk, _iecPollsFailed, _failedIecReadings, _ioPollsOk, _ioPollsFailed, _callbacks);
        }

        /// <summary>
        /// Inputs appear as eight binary digits, e.g. 5 becomes 00000101.
        /// </summary>
        public string IOControllerStatisticsToWebPage()
        {
            StringBuilder sb = new StringBuilder("<table>");
            lock (_lock)
            {
                sb.AppendFormat("<tr><td>Polls OK</td><td>{0}</td></tr><tr><td>Polls failed</td><td>{1}</td></tr>", _ioPollsOk, _ioPollsFailed);
                sb.AppendFormat("<tr><td>Bad readings in a row</td><td>{0}</td></tr>", _ioBadReadings);
                sb.AppendFormat("<tr><td>Digital inputs</td><td>{0}</td></tr>", Convert.ToString(_inputs, 2).PadLeft(8, '0'));
                sb.AppendFormat("<tr><td>Temperature</td><td>{0}</td></tr>", Temperature.HasValue ? Temperature + " &deg;C" : "-");
            }
            return sb.Append("</table>").ToString();
        }

        /// <summary>
        /// Reads the attribute (inherit true) outside the lock; only the first attribute found is
        /// used, and a method without one gets ReadFirstValue false.
        /// </summary>
        private void Add(List<Subscription> list, int index, WaitCallback callback)
        {
            object[] attributes = callback.Method.GetCustomAttributes(typeof(ModbusCallbackAttribute), true);
            bool readFirstValue = attributes.Length > 0 && ((ModbusCallbackAttribute)attributes[0]).ReadFirstValue;
            lock (_lock)
                list.Add(new Subscription { Index = index, Callback = callback, ReadFirstValue = readFirstValue });
        }

        /// <summary>
        /// The first poll runs after one interval; an exception from PollIec skips PollIo for that
        /// round but the loop keeps going.
        /// </summary>
        private void Poll()
        {
            while (!_stopEvent.WaitOne(PollIntervalMs))
            {
                try
                {
                    PollIec();
                    PollIo();
                }
                catch (Exception e)
                {
                    _log.ErrorException("ModbusListener poll failed", e);
                }
            }
        }

        private void PollIec()
        {
            ChStatSettings settings = ChStatSettings.Current;
            byte[] flagBytes = null, feedbackBytes = null;
            // Short-circuit order: faking skips all bus traffic, a failed flag read skips the
            // feedback read, and one-flag controllers never read the feedback register.
            bool success = FakeIecProblems == FakingIecProblemsEnum.None
                && Read(settings.IEC61851SlaveNumber, settings.ChSpotInputRegister, 1, out flagBytes)
                && (IsFeedbackRepresentedAsOneFlag || Read(settings.IEC61851SlaveNumber, settings.IECAdditionalStatusRegister, 1, out feedbackBytes));
            // Started right after the bus reads and given to SetFeedbackState, so the states see
            // how long ago the data was collected, lock wait included.
            Stopwatch sinceCollection = Stopwatch.StartNew();
            bool raiseError = false;
            lock (_lock)
            {
                if (!success)
                {
                    _iecPollsFailed++;
                    _failedIecReadings++;
                    _lastFailedPoll = DateTime.Now;
                    AreIECFlagsUpToDate = false;
                    if (_failedIecReadings == IecErrorAfterFailedPolls)
                    {
                        _log.Error("ModbusListener: no answer from the IEC controller for {0} polls", _failedIecReadings);
                        raiseError = true;
                    }
                }
                else
                {
                    // On the first success every value counts as changed, but Notify passes it
                    // only to subscriptions with ReadFirstValue.
                    bool first = !_hasReadIec;
                    // E.g. two failed polls then a success is not a reset; three or more are.
                    bool regained = !first && _failedIecReadings >= IecResetAfterFailedPolls;
                    _iecFlags = Modbus.BytesToShorts(flagBytes)[0];
                    for (int i = 0; i < NrOfSockets; i++)
                    {
                        // socket 1 is the low byte, the second byte of the reply
                        byte flags = flagBytes[1 - i];
                        // One-flag controllers get a feedback byte of 0x07 when FeedbackFlag is
                        // set and 0 otherwise; newer ones use the socket's byte of the feedback
                        // register.
                        byte feedback = IsFeedbackRepresentedAsOneFlag ? (byte)((flags & FeedbackFlag) != 0 ? 0x07 : 0) : feedbackBytes[1 - i];
                        // Previous byte of this socket, 0 before the first read, used for all edge
                        // tests below.
                        byte before = _socketFlags[i];
                        bool carReady = (flags & CarReadyFlag) != 0;
                        CarPhasesEnum phases = !carReady ? CarPhasesEnum.No
                            : (flags & SinglePhaseCarFlag) != 0 ? CarPhasesEnum.SinglePhase : CarPhasesEnum.ThreePhase;

                        // Socket states are updated before callbacks are queued, so a callback
                        // sees the new feedback state.
                        if ((first || feedback != _feedback[i]) && _socketStates[i] != null)
                        {
                            if (IsFeedbackRepresentedAsOneFlag)
                                _socketStates[i].SetFeedbackState(feedback != 0, sinceCollection);
                            else
                                _socketStates[i].SetFeedbackState(feedback, sinceCollection);
                        }
                        if (first || feedback != _feedback[i])
                            Notify(_feedbackCalls, i, first, feedback);
                        // XOR keeps only the bits that changed; masking with CableInCarFlag
                        // notifies on either edge.
                        if (first || ((flags ^ before) & CableInCarFlag) != 0)
                            Notify(_cableInCarCalls, i, first, (flags & CableInCarFlag) != 0);
                        if (first || carReady != ((before & CarReadyFlag) != 0))
                            Notify(_carReadyCalls, i, first, carReady);
                        if (first || phases != _carPhases[i])
                            Notify(_singlePhaseCalls, i, first, phases);
                        if (first || regained)
                            Notify(_iecResetCalls, i, first, new IecResetParameters { FlagsBeforeReset = before, FlagsAfterReset = flags });
                        if ((flags & SocketFaultFlag) != 0 && (first || (before & SocketFaultFlag) == 0))
                        {
                            _log.Error("ModbusListener: the IEC controller reports a fault on socket {0}", i + 1);
                            raiseError = true;
                        }

                        // Stored only after all comparisons so the next poll compares against this
                        // round.
                        _socketFlags[i] = flags;
                        _feedback[i] = feedback;
                        _carPhases[i] = phases;
                        selfTestFeedbackData[i] = feedback;
                    }
                    // The station-wide reset runs once per round, after every socket's flags are
                    // stored.
                    if (first || regained)
                    {
                        if (regained)
                            _log.Warn("ModbusListener: the IEC controller answers again after {0} failed polls", _failedIecReadings);
                        Notify(_iecResetStationCalls, -1, first, null);
                    }
                    _hasReadIec = true;
                    _iecPollsOk++;
                    _failedIecReadings = 0;
                    _lastSuccessfulPoll = DateTime.Now;
                    AreIECFlagsUpToDate = true;
                }
            }
            // Raised outside the lock.
            if (raiseError)
                Raise(IECError, "IECError");
        }

        /// <summary>
        /// Reads registers 2 and 3 in one request; a failed read returns before _inputs changes, so
        /// the next success compares against the last good inputs.
        /// </summary>
        private void PollIo()
        {
            byte[] bytes;
            bool success = Read(ChStatSettings.Current.IOControllerSlaveNumber, IoInputsRegister, 2, out bytes);
            bool powerLost = false;
            lock (_lock)
            {
                if (!success)
                {
                    _ioPollsFailed++;
                    _ioBadReadings++;
                    return;
                }
                short[] registers = Modbus.BytesToShorts(bytes);
                // Casting to byte keeps the low byte, the inputs, and drops the outputs byte.
                byte inputs = (byte)registers[0];
                bool first = !_hasReadIo;
                // E.g. old 0x01 and new 0x05 give 0x04, which notifies the RCD callbacks only.
                byte changed = (byte)(inputs ^ _inputs);
                if (first || (changed & (Input1 | Input2)) != 0)
                    Notify(_inputLimitCalls, -1, first, inputs);
                if (first || (changed & ProtectionTrippingInput) != 0)
                    Notify(_rcdCalls, -1, first, (byte)((inputs & ProtectionTrippingInput) != 0 ? 1 : 0));
                // A power loss is reported on its rising edge or when it is already set at the
                // first read.
                if ((inputs & PowerLostInput) != 0 && (first || (changed & PowerLostInput) != 0))
                {
                    _log.Warn("ModbusListener: the I/O controller reports a power loss");
                    powerLost = true;
                }
                else if (!first && (changed & PowerLostInput) != 0)
                {
                    _log.Info("ModbusListener: the I/O controller reports power back");
                    _ioRegainedPower = Stopwatch.StartNew();
                }
                _inputs = inputs;
                DigitalIOValues = inputs;
                Temperature = registers[1];
                _hasReadIo = true;
                _ioBadReadings = 0;
                _ioPollsOk++;
            }
            // Raised outside the lock.
            if (powerLost)
                Raise(PowerLossDetected, "PowerLossDetected");
        }

        /// <summary>
        /// Function code 3 is the Modbus read-holding-registers request; count is the number of
        /// 16-bit registers.
        /// </summary>
        private bool Read(byte slave, ushort register, ushort count, out byte[] values)
        {
            byte[] query = null;
            _modbus.BuildMessage(slave, 3, register, count, ref query);
            return _modbus.ReadRegisters(query, count, out values);
        }

        /// <summary>Calls the subscriptions of socket index (-1: all of the list) on the thread pool.</summary>
        private void Notify(List<Subscription> list, int index, bool first, object value)
        {
            // Dropped changes are not replayed; the stored values still update, so the next change
            // compares against them.
            if (IsStationOutOfOrder)
                return;
            foreach (Subscription s in list)
            {
                // With index -1 every subscription in the list is called regardless of its own
                // Index.
                if ((index >= 0 && s.Index != index) || (first && !s.ReadFirstValue))
                    continue;
                // Incremented under _lock since Notify runs inside PollIec's and PollIo's locked
                // sections.
                _callbacks++;
                Queue(s.Callback, value);
            }
        }

        private void Raise(EventHandler handler, string name)
        {
            // Events before InitializationComplete are dropped, not deferred.
            if (handler == null || !_initializationComplete || IsStationOutOfOrder)
                return;
            // not on the poll thread: a handler may stop the listener
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    _log.ErrorException("ModbusListener: " + name + " handler failed", e);
                }
            });
        }

        /// <summary>
        /// Works on a copy of the list so slow meter reads run without holding _lock.
        /// </summary>
        private void CheckMeters(object notUsed)
        {
            List<MeterCheck> meters;
            lock (_lock)
            {
                if (_isCheckingMeters)
                    return;
                _isCheckingMeters = true;
                meters = new List<MeterCheck>(_meters);
            }
            try
            {
                foreach (MeterCheck m in meters)
                {
                    ushort maxCurrent;
                    lock (_lock)
                        _maxCurrents.TryGetValue(m.SocketCode, out maxCurrent);
                    // no current flows while the contactor is off
                    if (m.IsDlms || !m.EnableMaxCurrentChecking || m.States == null || maxCurrent == 0
                        || m.States.FeedbackState == FeedbackStateEnum.AllOff)
                    {
                        m.FailedReads = 0;
                        continue;
                    }
                    // Runs at high priority; null means the read failed.
                    float? current = m.Manager.ReadCurrent(TaskPriority.HighPriority);
                    if (current == null)
                    {
                        // Prefix increment: the callback is queued when the count reaches exactly
                        // 3.
                        if (++m.FailedReads == FailedCurrentReadsBeforeError && m.ErrorReadingCurrent != null && !IsStationOutOfOrder)
                            Queue(m.ErrorReadingCurrent, m.SocketCode);
                        continue;
                    }
                    m.FailedReads = 0;
                    // Own usage is added to the set maximum before the factor is applied.
                    float allowed = (maxCurrent + m.OwnUsageA) * CurrentTooHighFactor;
                    if (current.Value > allowed && m.CurrentTooHigh != null && !IsStationOutOfOrder)
                        Queue(m.CurrentTooHigh, string.Format("CurrentTooHigh: socket {0} draws {1} A, {2} A allowed ({3} A set, {4} A own usage on phase {5})",
                            m.SocketCode, current.Value, allowed, maxCurrent, m.OwnUsageA, m.OwnUsagePhase));
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("ModbusListener: meter check failed", e);
            }
            finally
            {
                // Runs on every exit path, so an exception cannot leave further checks blocked.
                lock (_lock)
                    _isCheckingMeters = false;
            }
        }

        /// <summary>
        /// Runs the callback on the thread pool, away from the poll thread and its lock, and logs
        /// its exception with the method name instead of letting it escape on a pool thread.
        /// </summary>
        private void Queue(WaitCallback callback, object value)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    callback(value);
                }
                catch (Exception e)
                {
                    _log.ErrorException("ModbusListener: callback " + callback.Method.Name + " failed", e);
                }
            });
        }
    }
}
