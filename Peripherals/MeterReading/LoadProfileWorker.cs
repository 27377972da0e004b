using System;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Keeps a socket's load profile: at the end of every load-profile period (each quarter of an
    /// hour) it reads the meter and stores the value with the period end in the station state
    /// (StationState.LoadProfileData), so the last value outlives a restart.
    /// </summary>
    public class LoadProfileWorker : IDisposable
    {
        private static readonly TimeSpan Period = TimeSpan.FromMinutes(15);
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private readonly IMeterReadingManager _meterReadingManager;
        private readonly LoadProfileData _loadProfileData;
        private readonly string _socketCode;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        private bool _disposed;

        /// <summary>
        /// loadProfileData is the stored load profile (null when there is none); one stored for
        /// another socket is left to that socket.
        /// </summary>
        public LoadProfileWorker(IMeterReadingManager meterReadingManager, LoadProfileData loadProfileData, string socketCode)
        {
            _meterReadingManager = meterReadingManager;
            _socketCode = socketCode;
            if (loadProfileData != null && loadProfileData.SocketCode == socketCode)
            {
                _loadProfileData = loadProfileData;
            }
            else
            {
                _loadProfileData = new LoadProfileData();
                _loadProfileData.SocketCode = socketCode;
                MeterReadingManagerBase manager = meterReadingManager as MeterReadingManagerBase;
                if (manager != null)
                    _loadProfileData.MeterType = (ushort)manager.MeterType;
            }
            _timer = new Timer(TimerTick, null, TimeToNextPeriodEnd(), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Meter value (kWh) at the end of the last period, null before the first one.
        /// </summary>
        public float? LastPeriodMeterValue
        {
            get { lock (_lock) return _loadProfileData.MeterValueForLoadProfile; }
        }

        /// <summary>
        /// End of the last period (local time).
        /// </summary>
        public DateTime LastPeriodEnd
        {
            get
            {
                lock (_lock)
                {
                    DateTime? utc = _loadProfileData.MeterValueTimestampUTC;
                    return utc.HasValue ? utc.Value.ToLocalTime() : DateTime.MinValue;
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                _timer.Dispose();
            }
        }

        private static TimeSpan TimeToNextPeriodEnd()
        {
            DateTime now = DateTime.UtcNow;
            long periods = now.Ticks / Period.Ticks + 1;
            return new DateTime(periods * Period.Ticks, DateTimeKind.Utc) - now;
        }

        private void TimerTick(object state)
        {
            // The nearest period end, so a timer that fires a little early still counts.
            DateTime periodEnd = new DateTime((DateTime.UtcNow.Ticks + Period.Ticks / 2) / Period.Ticks * Period.Ticks, DateTimeKind.Utc);
            try
            {
                float? value = _meterReadingManager.ReadMeterValue(TaskPriority.Normal);
                if (!value.HasValue || float.IsNaN(value.Value))
                {
                    _log.Warn("LoadProfileWorker {0}: no meter value for the period ending {1:u}", _socketCode, periodEnd);
                    return;
                }

                lock (_lock)
                {
                    if (_disposed)
                        return;
                    _loadProfileData.MeterValueForLoadProfile = value;
                    _loadProfileData.MeterValueTimestampUTC = periodEnd;
                }

                StationState stationState = StationState.Current;
                lock (stationState.LoadProfileData)
                {
                    if (!stationState.LoadProfileData.Contains(_loadProfileData))
                        stationState.LoadProfileData.Add(_loadProfileData);
                }
                stationState.WriteToFile(_log);
                _log.Debug("LoadProfileWorker {0}: {1} kWh at {2:u}", _socketCode, value, periodEnd);
            }
            catch (Exception ex)
            {
                _log.ErrorException("LoadProfileWorker " + _socketCode, ex);
            }
            finally
            {
                lock (_lock)
                {
                    if (!_disposed)
                    {
                        TimeSpan due = periodEnd + Period - DateTime.UtcNow;
                        _timer.Change(due > TimeSpan.Zero ? due : TimeToNextPeriodEnd(), Timeout.InfiniteTimeSpan);
                    }
                }
            }
        }
    }
}
