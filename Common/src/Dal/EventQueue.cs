/*
 * Buffers charging-station events in one lazily created instance and keeps them on disk until they
 * are removed. QueueEvent applies a per-type count limit and puts accepted events into a holding
 * list; a background thread, woken through an AutoResetEvent, moves them into the main queue and
 * appends them to a text file. Callers read a copy with GetEvents and drop the first N with
 * RemoveEventsFromQueue, which rewrites the file. At construction the main queue is rebuilt from
 * that file, and a timer clears the counters at local midnight and every 24 hours after.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using System.IO;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// The constructor is private, so Instance is the only way in; Dispose does not clear the
    /// static instance, so later calls reach the disposed object, where QueueEvent logs and
    /// GetEvents returns an empty list.
    /// </summary>
    internal class EventQueue : IDisposable
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static EventQueue _instance = null;
        private static object _lockInstance = new object();
        /// <summary>
        /// Set true in the background thread's finally block, however its loop ends; Dispose reads
        /// it to decide whether to wake the thread.
        /// </summary>
        public bool HasShutDown { get; private set; }

        /// <summary>
        /// EventCountLimit. When the number of events of a same type in the queue reaches this
        /// limit, they're not added anymore, except for the eventType EventLimitReached, that 
        /// replaces the ones that didn't go into the queue
        /// </summary>
        private int _eventCountLimit;
        /// <summary>
        /// Stored in _eventsCount in place of a count once a type's EventLimitReached event has
        /// been queued; further events of that type are dropped until the midnight reset sets it
        /// back to 0.
        /// </summary>
        private const int EventLimitReachedWasSent = -1;
        /// <summary>
        /// Clears the count of events each day
        /// </summary>
        private System.Threading.Timer _timer;
        private const int TwentyFourHours = 86400000;
        /// <summary>
        /// For adding events to the queue. 
        /// </summary>
        private const int MainQueueWait = 10000;
        
        /// <summary>
        /// Events already moved and written to file, in arrival order; moves only append, so
        /// entries at the front keep their positions until RemoveEventsFromQueue drops them.
        /// Guarded by _lockMainQueue.
        /// </summary>
        private List<ChargingStationEvent> _mainQueue = null;
        /// <summary>
        /// Events accepted by QueueEvent but not yet moved; written under the _lockEnqueuing writer
        /// lock and emptied in one step by the background thread.
        /// </summary>
        private List<ChargingStationEvent> _holdingQueue = new List<ChargingStationEvent>();
        /// <summary>
        /// EventType -> Count()
        /// </summary>
        private Dictionary<int, int> _eventsCount = new Dictionary<int, int>(50);
        
        /// <summary>
        /// Locks when adding (it dequeues the queue and re-enqueues the rest at once 
        /// to prevent deadlocks in this case). Removes only do an acquiretimeout though. 
        /// </summary>
        private ReaderWriterLock _lockEnqueuing = new ReaderWriterLock("EventQueue._lockEnqueuing");
        /// <summary>
        /// Held as writer by the mover for the whole move, file append included, and by
        /// RemoveEventsFromQueue; GetEvents and WaitUntilQueued take it as readers.
        /// </summary>
        private ReaderWriterLock _lockMainQueue = new ReaderWriterLock ("EventQueue._lockMainQueue");

        /// <summary>
        /// For waking up the thread in charge of moving events from the holding queue to the main queue
        /// </summary>      
        private AutoResetEvent _wakeupHandle = null;
        private bool _isShuttingDown = false;
        private const int EnqueuingWait = 1000;
        private bool _disposed = false;

        /// <summary>
        /// The file is read before the thread starts, so the thread's passes append to the file
        /// only events queued afterwards, and loaded events are not written twice.
        /// </summary>
        private EventQueue()
        {
            _eventCountLimit = ChStatSettings.Current.EventCountLimit;
            int msTillMidnight = GetMsTillMidnight();
            _timer = new System.Threading.Timer(Timer_Tick, null, msTillMidnight, TwentyFourHours);
            _log.Info("EventQueue timer scheduled to fire in {0} ms", msTillMidnight);
            _wakeupHandle = new AutoResetEvent(false);
            _mainQueue = LoadEventsFromFile();
            HasShutDown = false;
            _isShuttingDown = false;
            // A background thread does not keep the process alive; its loop makes one pass at
            // once, then waits for a wakeup.
            Thread thread = new Thread(ProcessHoldingQueue) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// This is a backgroud thread that will move events from the holding queue to the main
        /// queue in an interlocked fashion and will save them to file.
        /// </summary>
        private void ProcessHoldingQueue()
        {
            try
            {
                while (!_isShuttingDown)
                {
                    bool mainQueueLocked = true;
                    try
                    {
                        // The main-queue lock is taken before the enqueuing lock; QueueEvent and
                        // Timer_Tick take only the enqueuing lock, so producers never wait on the
                        // main queue.
                        _lockMainQueue.AcquireWriterLock(MainQueueWait, "ProcessHoldingQueue");
                    }
                    catch (Exception ex)
                    {
                        // If the lock can't be had, this pass moves nothing and events stay in the
                        // holding list for the next wakeup.
                        mainQueueLocked = false;
                        _log.ErrorException("Couldn't acquire _mainQueue lock in ProcessHoldingQueue", ex);
                    }
                    if (mainQueueLocked)
                    {
                        try
                        {
                            try
                            {
                                // If taking this lock throws, the catch below logs it and the
                                // holding list is left untouched for the next pass.
                                _lockEnqueuing.AcquireWriterLock(EnqueuingWait, "ProcessHoldingQueue");
                                ChargingStationEvent[] eventsToAdd;
                                try
                                {
                                    // Copy and clear under the lock, then release it before the
                                    // file write, so QueueEvent waits only for the copy, not for
                                    // the disk.
                                    eventsToAdd = new ChargingStationEvent[_holdingQueue.Count()];
                                    _holdingQueue.CopyTo(eventsToAdd);
                                    _holdingQueue.Clear();
                                }
                                finally
                                {
                                    _lockEnqueuing.ReleaseWriterLock();
                                }
                                if (eventsToAdd.Length > 0)
                                {
                                    _mainQueue.AddRange(eventsToAdd);
                                    // If the file write fails, the events are still in the main
                                    // queue but not on disk.
                                    AddEventsToFile(eventsToAdd);
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.ErrorException("While adding events to _mainQueue:", ex);
                            }
                        }
                        finally
                        {
                            _lockMainQueue.ReleaseWriterLock();
                        }
                    }
                    if (_isShuttingDown || _disposed)
                        return;
                    // Several Set calls before this wait count as one wakeup, which suffices
                    // because each pass takes the whole holding list; a Set made during a move
                    // makes the next wait return at once.
                    _wakeupHandle.WaitOne();
                    if (_isShuttingDown || _disposed)
                        return;
                }
            }
            catch(Exception e)
            {
                _log.ErrorException("", e);
            }
            finally
            {
                HasShutDown = true;
                _log.Info("EventQueue has shut down");
            }
        }

        /// <summary>
        /// Realigns the next counter reset to the coming local midnight from the current clock,
        /// keeping the 24-hour period after it.
        /// </summary>
        public void RescheduleTimer()
        {
            int msTillMidnight = GetMsTillMidnight();
            _timer.Change(msTillMidnight, TwentyFourHours);
            _log.Info("EventQueue timer rescheduled to fire in {0} ms", msTillMidnight);
        }

        /// <summary>
        /// Milliseconds from now to the next local 00:00: at 23:00:00 it returns 3,600,000, and
        /// exactly at midnight 86,400,000, so the int cast never exceeds one day.
        /// </summary>
        private int GetMsTillMidnight()
        {
            DateTime now = DateTime.Now;
            DateTime midnight = now.Date.AddHours(24);
            TimeSpan ts = midnight.Subtract(now);
            return (int)ts.TotalMilliseconds;
        }

        /// <summary>
        /// Double-checked creation: the unlocked test skips the lock once the instance exists, and
        /// the test inside the lock stops two racing threads from each building one.
        /// </summary>
        public static EventQueue Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockInstance)
                    {
                        if (_instance == null)
                            _instance = new EventQueue();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Fires when it's time to reset the event counters.
        /// </summary>
        private void Timer_Tick(object notUsed)
        {
            // Taken on the enqueuing lock so the reset can't interleave with QueueEvent's
            // read-modify-write of a count. Every entry, the -1 marker included, goes back to 0,
            // so a type that hit the limit is accepted again and yields another EventLimitReached
            // after _eventCountLimit more events.
            _lockEnqueuing.AcquireWriterLock(EnqueuingWait, "Resetting event counts");
            try
            {
                try
                {
                    // The keys are copied first so the loop doesn't enumerate the dictionary it
                    // writes to.
                    foreach (var eventType in _eventsCount.Keys.ToArray())
                    {
                        _eventsCount[eventType] = 0;
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorException("", e);
                }
            }
            finally
            {
                _lockEnqueuing.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// This function does not care about duplicated events.
        /// </summary>
        private void AddEventsToFile(IEnumerable<ChargingStationEvent> list)
        {
            // Appends to an existing file or creates one, so repeated calls accumulate records.
            string filePath = Const.StationEventListPath;
            _log.Debug("EventQueue.AddEventsToFile (" + list.Count() + " events)");
            StreamWriter sw = null;
            if (File.Exists(filePath))
                sw = File.AppendText(filePath);
            else
                sw = File.CreateText(filePath);
            try
            {
                // Each event becomes five "Name: value" lines and a blank line; LoadEventsFromFile
                // needs the blank line to close a record. ChStatCode is not written.
                foreach (var e in list)
                {
                    if (e == null)
                        continue;

                    // Written in DateTime's default text form and read back with DateTime.Parse,
                    // both under the current culture.
                    sw.WriteLine("TStamp: " + e.TStamp);
                    sw.WriteLine("ChSocCode: " + e.ChSocCode);
                    sw.WriteLine("EventType: " + e.EventType);
                    sw.WriteLine("EventValue: " + e.EventValue);
                    sw.WriteLine("SocketStatus: " + e.SocketStatus);
                    sw.WriteLine("");
                }
                sw.Flush();
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
                _log.Debug("EventQueue.AddEventsToFile finished");
            }
        }

        /// <summary>
        /// Loads events from eventList.xml file to save info of any on going transaction
        /// </summary>
        public List<ChargingStationEvent> LoadEventsFromFile()
        {
            #region reading actions from file

            string filePath = Const.StationEventListPath;
            StreamReader sr = null;
            List<ChargingStationEvent> eventList = new List<ChargingStationEvent>();
            // ChStatCode is not in the file, so every loaded event gets the station code from the
            // current settings.
            string chStatCode = ChStatSettings.Current.StationCode;
            try
            {
                if (File.Exists(filePath))
                {
                    sr = File.OpenText(filePath);
                    string s = null;
                    var ev = new ChargingStationEvent();
                    StringBuilder eventValues = new StringBuilder(4000);
                    while ((s = sr.ReadLine()) != null)
                    {
                        // A record is closed only at a blank line, so trailing lines without one
                        // are not returned.
                        if (s == "")
                        {
                            // eventValues holds one newline per value line, plus one left by the
                            // previous record's blank line; for "EventValue: abc" in a second
                            // record it is newline + "abc" + newline, and these two trims leave
                            // "abc". Replace with a range only touches a newline lying within it,
                            // so a first record without the leading newline is unharmed.
                            int nl = Environment.NewLine.Length;
                            if (eventValues.Length >= nl)
                                eventValues.Replace(Environment.NewLine, "", 0, nl);
                            if (eventValues.Length >= nl)
                                eventValues.Replace(Environment.NewLine, "", eventValues.Length - nl, nl);
                            ev.EventValue = eventValues.ToString();
                            ev.ChStatCode = chStatCode;
                            eventList.Add(ev);
                            ev = new ChargingStationEvent();
                            eventValues.Remove(0, eventValues.Length);
                        }
                        // Not an else-if of the blank-line test: a blank line also runs this chain
                        // and, matching no prefix, appends the newline that the next record's
                        // leading trim removes.
                        if (s.StartsWith("TStamp: "))
                        {
                            DateTime ts = new DateTime();
                            bool timeParsingOk = true;
                            try
                            {
                                // 8 is the length of "TStamp: "; an unparsable value is replaced
                                // with the load time.
                                ts = DateTime.Parse(s.Substring(8).Trim());
                            }
                            catch
                            {
                                timeParsingOk = false;
                                ev.TStamp = DateTime.Now;
                                _log.Error("Couldn't parse into DateTime: " + s.Substring(8).Trim());
                            }
                            if (timeParsingOk)
                                ev.TStamp = ts;
                        }
                        else if (s.StartsWith("ChSocCode: "))
                        {
                            ev.ChSocCode = s.Substring(11).Trim();
                        }
                        else if (s.StartsWith("EventType: "))
                        {
                            // Reset first so an empty or unknown name leaves the enum default; the
                            // parse ignores case.
                            ev.EventType = default(EventType);
                            string value = "";
                            try
                            {
                                value = s.Substring(11).Trim();
                                if (value != "")
                                {
                                    ev.EventType = (EventType)Enum.Parse(typeof(EventType), value, true);
                                }
                            }
                            catch
                            {
                                _log.Error("Couldn't parse into EventType: {0}", s.Substring(11).Trim());
                            }
                        }
                        else if (s.StartsWith("EventValue: "))
                        {
                            // 12 skips "EventValue: "; the rest is kept untrimmed, so spaces at
                            // either end of the value survive.
                            eventValues.AppendLine(s.Substring(12));
                        }
                        else if (s.StartsWith("SocketStatus"))
                        {
                            ev.SocketStatus = default(ChargingStatusEnum);
                            string value = "";
                            try
                            {
                                // The prefix is matched without its colon, so 13 stops just before
                                // the space, which Trim removes.
                                value = s.Substring(13).Trim();
                                if (!String.IsNullOrEmpty(value))
                                {
                                    ev.SocketStatus = (ChargingStatusEnum)Enum.Parse(typeof(ChargingStatusEnum), value, true);
                                }
                            }
                            catch
                            {
                                _log.Error("Couldn't parse into EventType: {0}", s.Substring(11).Trim());
                            }
                        }
                        else
                        {
                            // If eventValueFormat is not properly set, the eventvalues would be written onthe following 
                            // line (invalid line)
                            eventValues.AppendLine(s);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Read errors are logged and the records completed before the error are still
                // returned.
                _log.ErrorException("", e);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
            return eventList;
            #endregion
        }

        private void DeleteEventsFile()
        {
            string filePath = Const.StationEventListPath;
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        public void QueueEvent(ChargingStationEvent chStatEvent)
        {
            // Checked before locking; on a disposed queue the event is logged and dropped.
            if (_disposed)
            {
                _log.Error("Cannot queue event " + chStatEvent.EventType + ". EventQueue was already disposed.");
                return;
            }
            _lockEnqueuing.AcquireWriterLock(EnqueuingWait, "QueueEvent");
            try
            {
                // Sets ChStatCode on the caller's own object, so the caller sees the change.
                if (String.IsNullOrEmpty(chStatEvent.ChStatCode))
                {
                    _log.Warn("Queuing event with EventType=" + chStatEvent.EventType +
                        ". ChStatCode was not set, so we're setting it now.");
                    chStatEvent.ChStatCode = ChStatSettings.Current.StationCode;
                }
                // With _eventCountLimit 3, a type's first event enters count 1, the next two raise
                // it to 2 and 3, the fourth is turned into EventLimitReached with the count set to
                // -1, and later ones are dropped until Timer_Tick.
                bool sendQueuedEvent = true;
                // Counts are keyed by the original type, so a converted EventLimitReached event is
                // not counted under its own type.
                int eventType = (int)chStatEvent.EventType;
                if (_eventsCount.ContainsKey(eventType))
                {
                    int currCount = _eventsCount[eventType];
                    if (currCount == EventLimitReachedWasSent)
                    {
                        // This type has reached the limit. The LimitReached event has already been 
                        // sent for it
                        sendQueuedEvent = false;
                        _log.Warn("Event Limit was reached for event type {0}. Will NOT send event.", chStatEvent.EventType);
                    }
                    else if (currCount < _eventCountLimit)
                    {
                        _eventsCount[eventType] = currCount + 1;
                    }
                    else
                    {
                        // Send EventType Limit instead
                        _log.Warn("Event Limit was reached for event type " + chStatEvent.EventType + ". Sending event EventType.EventLimitReached instead.");
                        // The event object is rewritten in place: its value names the original
                        // type and its socket code is emptied.
                        chStatEvent.EventValue = "For event type " + chStatEvent.EventType.ToString();
                        chStatEvent.EventType = EventType.EventLimitReached;
                        chStatEvent.ChSocCode = "";
                        _eventsCount[eventType] = EventLimitReachedWasSent;
                    }
                }
                else
                {
                    // The first event of a type is counted as 1 without comparing to the limit, so
                    // even a limit of 0 lets it through.
                    _eventsCount.Add(eventType, 1);
                }
                if (sendQueuedEvent)
                {
                    // The holding list keeps call order; Set wakes the mover, which takes
                    // everything present at its next pass.
                    _holdingQueue.Add(chStatEvent);
                    _wakeupHandle.Set();
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("Could not queue event " + chStatEvent.EventType, e);
            }
            finally
            {
                _lockEnqueuing.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Returns once the background thread has moved the events queued so far into the main queue and the
        /// file (or after about EnqueuingWait + MainQueueWait), so a send that follows takes them too.
        /// </summary>
        internal void WaitUntilQueued()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Count is read without the enqueuing lock; it only decides when to stop sleeping.
            while (_holdingQueue.Count > 0 && !_disposed && watch.ElapsedMilliseconds < EnqueuingWait)
                Thread.Sleep(10);
            try
            {
                // A move in progress holds the main queue's writer lock until its events are in the file too.
                _lockMainQueue.AcquireReaderLock(MainQueueWait, "WaitUntilQueued");
            }
            catch (LockingException e)
            {
                _log.ErrorException("", e);
            }
            finally
            {
                _lockMainQueue.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// For concurrency, a copy of the queue will be created and returned. 
        /// </summary>
        internal List<ChargingStationEvent> GetEvents()
        {
            if (_disposed)
                return new List<ChargingStationEvent>();
            _lockMainQueue.AcquireReaderLock(MainQueueWait, "GetEvents");
            List<ChargingStationEvent> copy;
            try
            {
                // A shallow copy: the list is new but holds the same event objects as the main
                // queue.
                copy = new List<ChargingStationEvent>(_mainQueue);
            }
            finally
            {
                _lockMainQueue.ReleaseReaderLock();
            }
            return copy;
        }

        /// <summary>
        /// Removes from the front; since moves only append, the first firstNEvents entries are
        /// still those of an earlier GetEvents copy of that size. With 5 queued and 2 removed, the
        /// file is deleted and the remaining 3 are written anew; removing 5 or more only deletes
        /// it.
        /// </summary>
        internal void RemoveEventsFromQueue(int firstNEvents)
        {
            if (firstNEvents == 0)
                return;
            _lockMainQueue.AcquireWriterLock(MainQueueWait, "RemoveEventsFromQueue");
            try
            {
                if (firstNEvents >= _mainQueue.Count)
                {
                    _mainQueue.Clear();
                    DeleteEventsFile();
                }
                else
                {
                    _mainQueue.RemoveRange(0, firstNEvents);
                    DeleteEventsFile();
                    AddEventsToFile(_mainQueue);
                }
            }
            catch (Exception e)
            {
                // A negative count reaches RemoveRange, which throws; it is logged here and
                // nothing is removed.
                _log.ErrorException("", e);
            }
            finally
            {
                _lockMainQueue.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Only asks the thread to stop and returns at once; HasShutDown turns true when the thread
        /// leaves its loop. Set is skipped after disposal because the handle is then closed.
        /// </summary>
        public void StopProcessingQueue()
        {
            _isShuttingDown = true;
            if(!_disposed)
                _wakeupHandle.Set();
        }

        #region IDisposable Members and Destructor
        public void Dispose()
        {
            Dispose(true);
        }

        ~EventQueue()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both the Dispose and finalizer paths run the cleanup once, guarded by _disposed; only
        /// the Dispose path suppresses finalization.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _log.Debug("Disposing EventQueue");
                try
                {
                    // Wakes a waiting thread before its handle is closed; cleanup errors are
                    // ignored so _disposed is still set.
                    if (!HasShutDown)
                        _wakeupHandle.Set();
                    _wakeupHandle.Close();
                    _timer.Dispose();
                }
                catch
                {
                }
                _disposed = true;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
