/*
 * Keeps one manager per socket code, holding that socket's one-time and cyclic Dsm schedules,
 * saving them as XML files and signalling when the active schedule changes. Static Add and Remove
 * edit the lists of the affected managers, and each edit is written to file and followed by
 * OnSchedulesChanged. OnSchedulesChanged raises ScheduleChanged and rearms a one-shot timer for
 * the next moment the active schedule changes, which GetNextScheduleChange computes from
 * GetActiveSchedule, GetScheduleAfter and GetEarlierSchedule. When the timer fires it runs
 * OnSchedulesChanged again, so the chain continues without outside calls. The lookups rely on each
 * list being ordered by ScheduleStart, which MergeAndRemoveOld produces.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using System.IO;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    public class DsmScheduleManager
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Guards _managers; it is held while a manager is looked up or created and while
        /// TriggerScheduleChange notifies every manager.
        /// </summary>
        private static object _lockManagers = new object();
        /// <summary>
        /// One manager per socket code string, created on first request and never removed from
        /// here.
        /// </summary>
        private static Dictionary<string,DsmScheduleManager> _managers = new Dictionary<string,DsmScheduleManager>(); 

        /// <summary>
        /// One-shot timer (period Infinite) that fires at the next schedule change point; it also
        /// serves as the lock object while it is rearmed.
        /// </summary>
        private Timer _scheduleChangeTimer = null;

        /// <summary>
        /// Serialises this manager's file reads, file writes and merges.
        /// </summary>
        private object _lockCurrent = new object();

        /// <summary>
        /// Raised with null event args each time the schedules are edited or the timer reaches a
        /// change point.
        /// </summary>
        public event EventHandler ScheduleChanged;

        /// <summary>
        /// Returns the cached manager for socketCode or creates one, which loads its file and arms
        /// its timer inside the lock. Any exception, such as a null key rejected by the dictionary,
        /// is logged and gives null, which callers skip.
        /// </summary>
        public static DsmScheduleManager GetManager(string socketCode)
        {
            try
            {
                lock (_lockManagers)
                {
                    if (_managers.ContainsKey(socketCode))
                        return _managers[socketCode];

                    DsmScheduleManager manager = new DsmScheduleManager(socketCode);
                    _managers.Add(socketCode, manager);

                    return manager;
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
                return null;
            }
        }

        /// <summary>
        /// Has three modes, checked in order. An id removes entries with that Id from sockets "1"
        /// and "2". Otherwise a ChSocCode removes that socket's matching entries. With both null,
        /// both sockets are cleared. Each touched manager is saved and notified.
        /// </summary>
        public static void Remove(int? ChSocCode, int? id)
        {
            _log.Debug("*** Removing schedules: soc:{0}, id:{1}", ChSocCode, id);

            // The id and clear-all modes visit only socket codes 1 to 2; managers not loaded yet
            // are created on demand.
            int socketStart = 1;
            int socketEnd = 2;

		    if (id != null)
		    {
		        for (int sId = socketStart; sId <= socketEnd; ++sId) {
        		    DsmScheduleManager manager = GetManager(sId.ToString());
        		    if (manager == null)
                        continue;

                    // Matches go from both the cyclic and the one-time list; for example, id 7
                    // removes every entry with Id 7 on each socket.
                    manager._socketSchedules.Cyclic.RemoveAll(x => x.Id == id.GetValueOrDefault() && id != null);
                    manager._socketSchedules.OneTime.RemoveAll(x => x.Id == id.GetValueOrDefault() && id != null);

        		    manager.WriteToFile(manager._socketSchedules);

                    _log.Debug(manager._socketSchedules.ToString());
		            manager.OnSchedulesChanged("Schedule(s) removed from soc for id="+id.ToString());
                }
            } else if (ChSocCode != null)
                {
                // Entries are filtered by their own ChSocCode string, so only those whose code
                // equals the socket number's text form are removed.
                DsmScheduleManager manager = GetManager(ChSocCode.ToString());
                String socCode = ChSocCode.ToString();

                if (manager != null)
                {
                    manager._socketSchedules.Cyclic.RemoveAll(x => x.ChSocCode == socCode);
                    manager._socketSchedules.OneTime.RemoveAll(x => x.ChSocCode == socCode);

                    manager.WriteToFile(manager._socketSchedules);

                    _log.Debug(manager._socketSchedules.ToString());
                    manager.OnSchedulesChanged("Schedule(s) removed from soc" + socCode);
                }
            }
            else
            {
                for (int sId = socketStart; sId <= socketEnd; ++sId)
                {
                    DsmScheduleManager manager = GetManager(sId.ToString());
                    if (manager == null)
                        continue;

                    manager._socketSchedules.Cyclic.Clear();
                    manager._socketSchedules.OneTime.Clear();

                    manager.WriteToFile(manager._socketSchedules);

                    _log.Debug(manager._socketSchedules.ToString());
                    manager.OnSchedulesChanged("Schedule(s) removed from soc" + sId.ToString());
                }
            }
        }

        /// <summary>
        /// Splits incoming schedules by ChSocCode, merges each socket's cyclic and one-time entries
        /// into that socket's lists, then saves and notifies per socket. Entries with any other
        /// ScheduleType are not stored. An exception anywhere is logged and stops the remaining
        /// sockets.
        /// </summary>
        public static void Add(DsmSchedule[] data)
        {
            try
            {
                _log.Debug("*** Adding schedules:");
                if (data == null)
                {
                    _log.Debug("No schedules in data!");
                    return;
                }
                foreach(DsmSchedule schedule in data)
                {
                    _log.Debug(schedule.ToString());
                }
                _log.Debug("*** End of schedules to add");

                // A null socket code forms its own group, which is logged and skipped below.
                var schedulesPerSocket =
                    from s in data
                    group s by s.ChSocCode into g
                    select new { ChSocCode = g.Key, Schedules = g };
                foreach (var row in schedulesPerSocket)
                {
                    if (row.ChSocCode == null)
                    {
                        _log.Error("Got a schedule with ChSocCode = null");
                        continue;
                    }

                    DsmScheduleManager manager = GetManager(row.ChSocCode);
                    if (manager == null)
                        continue;

                    var cyclicSchedules = from s in row.Schedules
                                          where s.ScheduleType == DsmScheduleTypeEnum.Cyclic
                                          select s;
                    // The merge result replaces the list, and incoming entries replace stored
                    // entries with the same Id.
                    manager._socketSchedules.Cyclic = manager.MergeAndRemoveOld(cyclicSchedules, manager._socketSchedules.Cyclic, DsmScheduleTypeEnum.Cyclic);

                    var oneTimeSchedules = from s in row.Schedules
                                           where s.ScheduleType == DsmScheduleTypeEnum.OneTime
                                           select s;
                    manager._socketSchedules.OneTime = manager.MergeAndRemoveOld(oneTimeSchedules, manager._socketSchedules.OneTime, DsmScheduleTypeEnum.OneTime);

                    manager.WriteToFile(manager._socketSchedules);

                    _log.Debug(manager._socketSchedules.ToString());
                    manager.OnSchedulesChanged("Schedule(s) added to soc" + row.ChSocCode);
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Notifies every loaded manager while holding _lockManagers, so event handlers run under
        /// that lock and GetManager on other threads waits for them.
        /// </summary>
        public static void TriggerScheduleChange(string reason)
        {
            lock (_lockManagers)
            {
                foreach (KeyValuePair<string, DsmScheduleManager> manager in _managers)
                {
                    manager.Value.OnSchedulesChanged(reason);
                }
            }
        }

        /// <summary>
        /// Treats schedules as equal when their Ids match and hashes by Id, so Union keeps one
        /// entry per Id.
        /// </summary>
        public class DsmScheduleIdComparer : IEqualityComparer<DsmSchedule>
        {
            #region IEqualityComparer<DsmSchedule> Members

            public bool Equals(DsmSchedule x, DsmSchedule y)
            {
                return x.Id == y.Id;
            }

            public int GetHashCode(DsmSchedule obj)
            {
                return obj.Id;
            }

            #endregion
        }

        /// <summary>
        /// Raises ScheduleChanged, then rearms the timer for the next change point or disarms it
        /// when none is left. Holding the timer's lock keeps a tick and an edit from rearming it at
        /// the same time.
        /// </summary>
        private void OnSchedulesChanged(string reason)
        {
            _log.Debug("OnSchedulesChanged soc{0} reason: {1}", _socketCode, reason);
            if (ScheduleChanged != null)
                ScheduleChanged(this, null);

            lock (_scheduleChangeTimer)
            {
                DateTime? nextScheduleChange = GetNextScheduleChange();
                if (nextScheduleChange == null)
                    _scheduleChangeTimer.Change(Timeout.Infinite, Timeout.Infinite);
                else
                {
                    // Example: a change 30 minutes ahead gives 1,800,000 ms.
                    TimeSpan timeUntilNextChange = nextScheduleChange.Value.Subtract(DateTime.Now);
                    // The cast truncates; a gap beyond about 24.8 days is capped at int range, so the
                    // timer fires then and rearms for the rest.
                    int millisecondsUntilNextChange = (int)Math.Min(timeUntilNextChange.TotalMilliseconds, int.MaxValue);

                    // A point that has passed since GetNextScheduleChange computed it fires at
                    // once.
                    if (millisecondsUntilNextChange < 0)
                        _scheduleChangeTimer.Change(0, Timeout.Infinite);
                    else
                        _scheduleChangeTimer.Change(millisecondsUntilNextChange, Timeout.Infinite);
                }
            }
        }

        private string _socketCode;
        private SocketDsmSchedule _socketSchedules;

        /// <summary>
        /// Loads the socket's file and creates the timer. The timer is disarmed when no change
        /// point lies ahead; otherwise it is due at that point, with a negative delay raised to 0.
        /// </summary>
        private DsmScheduleManager(string socketCode)
        {
            try
            {
                _socketCode = socketCode;
                _socketSchedules = GetSchedulesFromFile(socketCode);

                DateTime? nextScheduleChange = GetNextScheduleChange();
                if (nextScheduleChange == null)
                    _scheduleChangeTimer = new Timer(new TimerCallback(ScheduleChangeTimer_Tick), null, Timeout.Infinite, Timeout.Infinite);
                else
                {
                    TimeSpan timeUntilNextChange = nextScheduleChange.Value.Subtract(DateTime.Now);
                    int millisecondsUntilNextChange = (int)Math.Min(timeUntilNextChange.TotalMilliseconds, int.MaxValue);

                    if (millisecondsUntilNextChange < 0)
                        millisecondsUntilNextChange = 0;
                    _scheduleChangeTimer = new Timer(new TimerCallback(ScheduleChangeTimer_Tick), null, millisecondsUntilNextChange, Timeout.Infinite);
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the one-shot timer fires; the nested lock in
        /// OnSchedulesChanged is taken on the same thread, so it does not block.
        /// </summary>
        private void ScheduleChangeTimer_Tick(object notUsed)
        {
            lock (_scheduleChangeTimer)
            {
                OnSchedulesChanged("ScheduleChangeTimer_Tick");
            }
        }


        /// <summary>
        /// Reads the socket's XML file. A missing, unreadable or wrongly typed file yields a new
        /// SocketDsmSchedule carrying only the socket code, after any read error is logged.
        /// </summary>
        private SocketDsmSchedule GetSchedulesFromFile(string socketCode)
        {
            lock (_lockCurrent)
            {
                FileStream fs = null;
                SocketDsmSchedule schedules = null;
                string fileName = GetFileName(socketCode);
                if (File.Exists(fileName))
                {
                    try
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(SocketDsmSchedule));
                        fs = File.OpenRead(fileName);
                        schedules = xmlSerializer.Deserialize(fs) as SocketDsmSchedule;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Exception while reading file " + fileName, ex);
                    }
                    finally
                    {
                        if (fs != null)
                            fs.Close();
                    }
                }
                if (schedules == null)
                    schedules = new SocketDsmSchedule() { ChSocCode = socketCode };

                return schedules;
            }
        }

        /// <summary>
        /// Builds a relative path; for example, socket "1" gives
        /// NANDFlash\Zenvibex\DsmSchedule_1.xml.
        /// </summary>
        private string GetFileName(string socketCode)
        {
            var dir = @"NANDFlash\Zenvibex";
            return dir + @"\DsmSchedule_" + socketCode + ".xml";
        }

        /// <summary>
        /// Overwrites the file named by the schedules' own ChSocCode. Write errors are only logged,
        /// so the in-memory lists keep their edits even when the file does not.
        /// </summary>
        private void WriteToFile(SocketDsmSchedule schedules)
        {
            lock (_lockCurrent)
            {
                StreamWriter sw = null;
                string fileName = GetFileName(schedules.ChSocCode);
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(SocketDsmSchedule));
                    sw = File.CreateText(fileName);
                    xmlSerializer.Serialize(sw, schedules);
                    sw.Flush();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Error while writing to " + fileName, ex);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }

        /// <summary>
        /// Get the schedule that is active at <paramref name="startTime"/>
        /// </summary>
        /// <param name="startTime"></param>
        /// <returns>The DsmSchedule that is active at starTime</returns>
        public DsmSchedule GetActiveSchedule(DateTime startTime)
        {
            // One-time entries take priority: the last one in list order whose start is at or
            // before startTime and whose end is after it is returned.
            DsmSchedule activeSchedule = null;
            for (int i = _socketSchedules.OneTime.Count - 1; i >= 0; i--)
            {
                if ((_socketSchedules.OneTime[i].ScheduleStart <= startTime) && 
                    (_socketSchedules.OneTime[i].ScheduleEnd > startTime))
                {
                    activeSchedule = _socketSchedules.OneTime[i];
                    break;
                }
            }
            if (activeSchedule != null)
                return activeSchedule;

            // Otherwise the last cyclic entry that has started is returned. Cyclic ends are not
            // checked, so one stays active until a later one starts. Null means nothing applies.
            DsmSchedule activeCyclicSchedule = null;
            for (int i = _socketSchedules.Cyclic.Count - 1; i >= 0; i--)
            {
                // this works because the list is sorted
                if (_socketSchedules.Cyclic[i].ScheduleStart <= startTime)
                {
                    activeCyclicSchedule = _socketSchedules.Cyclic[i];                
                    break;
                }
            }
            return activeCyclicSchedule;
        }

        /// <summary>
        /// Picks the schedule with the earlier start and treats null as absent. On equal starts the
        /// second wins only if it is one-time, so a one-time entry passed second beats a cyclic
        /// entry passed first.
        /// </summary>
        private DsmSchedule GetEarlierSchedule(DsmSchedule firstSchedule, DsmSchedule secondSchedule)
        {
            if (firstSchedule == null) return secondSchedule;
            if (secondSchedule == null) return firstSchedule;
            if (firstSchedule.ScheduleStart == secondSchedule.ScheduleStart)
            {
                if (secondSchedule.ScheduleType == DsmScheduleTypeEnum.OneTime) 
                    return secondSchedule;
                else 
                    return firstSchedule;
            }

            if (firstSchedule.ScheduleStart < secondSchedule.ScheduleStart)
                return firstSchedule;
            else
                return secondSchedule;
        }

        /// <summary>
        /// Returns the first entry in list order that starts strictly after the given time, which
        /// is the earliest such entry when the list is sorted; returns null if there is none.
        /// </summary>
        private DsmSchedule GetScheduleAfter(List<DsmSchedule> schedules, DateTime earlierScheduleStart)
        {
            for (int i = 0; i < schedules.Count; i++)
            {
                if (schedules[i].ScheduleStart > earlierScheduleStart)
                {
                    return schedules[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Computes the next time the active schedule changes, or null. With nothing active, it is
        /// the earlier of the next one-time start and the first cyclic start, since every cyclic
        /// entry is still ahead in that case. With a one-time entry active, it is that entry's end
        /// or an earlier one-time start. With a cyclic entry active, it is the next one-time or
        /// cyclic start.
        /// </summary>
        private DateTime? GetNextScheduleChange()
        {
            DateTime? nextScheduleChange = null;
            if (_socketCode == "2")
            {
                Console.WriteLine("Socket 2");
            }
            try
            {
                DsmSchedule activeSchedule = GetActiveSchedule(DateTime.Now);

                DsmSchedule firstOneTime;
                DsmSchedule firstCyclic;
                DsmSchedule newActive;

                if (activeSchedule == null)
                {
                    firstOneTime = GetScheduleAfter(_socketSchedules.OneTime, DateTime.Now);
                    firstCyclic = _socketSchedules.Cyclic.FirstOrDefault();
                    newActive = GetEarlierSchedule(firstOneTime, firstCyclic);
                    if (newActive == null) 
                        nextScheduleChange = null;
                    else 
                        nextScheduleChange = newActive.ScheduleStart;
                } 
                else if (activeSchedule.ScheduleType == DsmScheduleTypeEnum.OneTime)
                {
                    // Cyclic entries are ignored while a one-time entry runs. A null ScheduleEnd
                    // makes Value throw below, and the catch turns that into null.
                    newActive = GetScheduleAfter(_socketSchedules.OneTime, DateTime.Now);
                    if (newActive == null)
                        nextScheduleChange = activeSchedule.ScheduleEnd.Value;
                    else
                    {
                        if (newActive.ScheduleStart < activeSchedule.ScheduleEnd.Value)
                            nextScheduleChange = newActive.ScheduleStart;
                        else
                            nextScheduleChange = activeSchedule.ScheduleEnd.Value;
                    }
                }
                else
                {
                    firstOneTime = GetScheduleAfter(_socketSchedules.OneTime, DateTime.Now);
                    // The next cyclic entry after the active one's start takes over. For example,
                    // cyclic starts at 06:00 and 18:00 with 06:00 active give 18:00, unless a
                    // one-time entry starts earlier.
                    firstCyclic = GetScheduleAfter(_socketSchedules.Cyclic, activeSchedule.ScheduleStart);
                    newActive = GetEarlierSchedule(firstOneTime, firstCyclic);
                    if (newActive == null)
                        nextScheduleChange = null;
                    else
                        nextScheduleChange = newActive.ScheduleStart;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                nextScheduleChange = null;
            }

            // A change point already in the past counts as none, so the caller disarms the timer.
            if (nextScheduleChange != null && nextScheduleChange < DateTime.Now)
                nextScheduleChange = null;

            Utils.Debug(_log, "NextScheduleChange on socket " + _socketSchedules.ChSocCode + ": " + nextScheduleChange);

            return nextScheduleChange;
        }

        /// <summary>
        /// Runs the merge on a given target. The result is not returned, and target changes only
        /// when it was empty, because only then does the merge add into it in place.
        /// </summary>
        public void TestMerge(IEnumerable<DsmSchedule> newSchedules, List<DsmSchedule> target, DsmScheduleTypeEnum type)
        {
            MergeAndRemoveOld(newSchedules, target, type);
        }

        /// <summary>
        /// Merges new schedules of one type into a socket's list and drops entries already
        /// superseded before now. Empty input returns the old list unchanged and unpruned. The
        /// returned list is ordered by ScheduleStart.
        /// </summary>
        private List<DsmSchedule> MergeAndRemoveOld(IEnumerable<DsmSchedule> newSchedules, List<DsmSchedule> oldSchedules, DsmScheduleTypeEnum type)
        {
            if (newSchedules == null || newSchedules.Count() == 0)
                return oldSchedules;

            lock (_lockCurrent)
            {
                List<DsmSchedule> result = null;

                StringBuilder sb = new StringBuilder();
                sb.Append("MergeAndRemoveOld (socket ").Append(_socketSchedules.ChSocCode).Append(")\n");
                sb.Append(" Existing ").Append(type.ToString()).Append(" Schedule IDs: (");
                for(int i = 0; i < oldSchedules.Count; ++i)
                {
                    sb.Append(oldSchedules[i].Id.ToString()).Append(", ");
                }
                sb.Append(")\n");
                // This deferred ordering is also what the empty-list branch appends.
                newSchedules = newSchedules.OrderBy(s => s.ScheduleStart);

                sb.Append(" New ").Append(type.ToString()).Append(" Schedule IDs: (");
                foreach (DsmSchedule s in newSchedules)
                {
                    sb.Append(s.Id.ToString()).Append(", ");
                }
                sb.Append(")\n");

                // With no stored entries, the sorted new ones are appended to the existing list
                // object without pruning.
                if (oldSchedules.Count() == 0)
                {
                    oldSchedules.AddRange(newSchedules);
                    result = oldSchedules;
                }
                else
                {
                    // New entries come first, so for a shared Id the new version is kept and the
                    // old one dropped.
                    var union = newSchedules.Union(oldSchedules, new DsmScheduleIdComparer());

                    result = union.OrderBy(s => s.ScheduleStart).ToList();

                    int idx = 0;
                    // Counts leading entries while both it and the next have started and, for a
                    // one-time entry, it has ended. Example: starts at 08:00, 09:00, 11:00 with now
                    // 10:00 gives idx 1, so 08:00 goes and 09:00 stays as the one in effect.
                    for (int i = 0; i < result.Count-1; ++i)
                    {
                        if (result[i].ScheduleStart < DateTime.Now && result[i + 1].ScheduleStart < DateTime.Now
                            && (type == DsmScheduleTypeEnum.Cyclic || result[i].ScheduleEnd <= DateTime.Now))
                            ++idx;
                        else
                        {
                            break;
                        }
                    }
                    result.RemoveRange(0, idx);
                }

                sb.Append(" Merged Schedule IDs: (");
                for (int i = 0; i < result.Count; ++i)
                {
                    sb.Append(result[i].Id.ToString()).Append(", ");
                }
                sb.Append(")\n");

                // Logs the old, new and merged Id lists for the socket in one debug message.
                Utils.Debug(_log, sb.ToString());

                return result;
            }
        }
    }

}
