/*
 * Keeps the latest contactor feedback for one socket and drops readings older than the one already
 * held. Each reading comes with a stopwatch started when it was collected, and a smaller elapsed
 * time means a newer sample. Accepted readings shift the current flags into the previous slot,
 * bump a change counter and are logged to the stopwatch history. Readers take the same lock, so
 * the flags, previous flags and counter are always seen together.
 */
using System;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

#pragma warning disable 1591
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{    
    public class SocketControllerStates
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private string _socketCode;

        private bool _hasFeedback;

        private byte _lastFeedbackFlags;
        private byte _feedbackFlags;
        private byte _previousFeedbackFlags;
        private object _lockFeedback = new object();

        public SocketControllerStates(bool isChargingPowerThreePhase, string socketCode)
        {
            _socketCode = socketCode;
        }

        /// <summary>
        /// Starts out never started, so the first reading is always accepted; afterwards it holds
        /// the caller's stopwatch itself, whose elapsed time keeps growing while that stopwatch
        /// runs.
        /// </summary>
        private Stopwatch _feedbackTimeSinceCollection = new Stopwatch();        
        /// <summary>
        /// Counts accepted readings, including ones whose flags equal the current flags;
        /// GetFeedbackStateWithId exposes it so callers can tell whether anything arrived since
        /// their last look.
        /// </summary>
        private int _feedbackChangeCount = 0;

        /// <summary>
        /// Use feedbackFlags to determine if we have all contactor inputs on or some input on.
        /// </summary>
        /// <param name="feedbackFlags"></param>
        /// <param name="timeSinceCollection"></param>
        /// <returns> true if it was changed </returns>
        public bool SetFeedbackState(byte feedbackFlags, Stopwatch timeSinceCollection)
        {
            return SetFeedbackStateInternal(feedbackFlags, timeSinceCollection);
        }

        private bool SetFeedbackStateInternal(byte feedbackFlags, Stopwatch timeSinceCollection)
        {
            FeedbackStateEnum after = ConvertToFeedbackState(feedbackFlags);

            lock (_lockFeedback)
            {
                TimeSpan existingTimeSinceCollection = _feedbackTimeSinceCollection.Elapsed;
                TimeSpan currentTimeSinceCollection = timeSinceCollection.Elapsed;

                // A reading with the same elapsed time as the stored one is rejected, since only a
                // strictly smaller time replaces it.
                if (!_feedbackTimeSinceCollection.IsRunning
                    || existingTimeSinceCollection > currentTimeSinceCollection)
                {
                    _previousFeedbackFlags = _feedbackFlags;
                    _feedbackFlags = feedbackFlags;
                    _feedbackTimeSinceCollection = timeSinceCollection;
                    ++_feedbackChangeCount;

                    string msg = String.Format("#{0} FeedbackState change#{1} = {2} existing time = {3} candidate time = {4}",
                        _socketCode, _feedbackChangeCount, ConvertToFeedbackState(_feedbackFlags),
                        existingTimeSinceCollection, currentTimeSinceCollection);

                    _log.Debug(msg);
                    StopwatchHistoryProvider.GetStopwatch().AddEvent(msg);
                    
                    return true;
                }
                else
                {
                    _log.Warn("#{0} FeedbackState {1} was called, but existing value ({2}) was newer than sent value ({3})",
                        _socketCode, after, existingTimeSinceCollection, currentTimeSinceCollection);
                }
            }

            return false;
        }

        public bool SetFeedbackState(bool hasFeedback, Stopwatch timeSinceCollection)
        {
            // True becomes all three contactor bits set, so it reads as AllOn; false reads as
            // AllOff.
            byte flags = (byte)(hasFeedback ? 0x07 : 0x00);
            return SetFeedbackStateInternal(flags, timeSinceCollection);
        }


        private FeedbackStateEnum ConvertToFeedbackState(byte newValue)
        {
            FeedbackStateEnum fs;
            // Only the low three bits count: 0x05 gives SomeOn, 0x0F gives AllOn and 0x08 gives
            // AllOff.
            if ((newValue & 0x07) == 0x07)
                fs = FeedbackStateEnum.AllOn;
            else if ((newValue & 0x07) == 0x00)
                fs = FeedbackStateEnum.AllOff;
            else
                fs = FeedbackStateEnum.SomeOn;
            return fs;
        }
        public FeedbackStateEnum FeedbackState
        {
            get
            {
                lock (_lockFeedback)
                {
                    return ConvertToFeedbackState(_feedbackFlags);
                }
            }
        }

        public byte FeedbackFlags
        {
            get
            {
                lock (_lockFeedback)
                {
                    return _feedbackFlags;
                }
            }
        }
        public void GetFeedbackStateWithId(ref FeedbackStateEnum current, ref int currentChangeId)
        {
            lock (_lockFeedback)
            {
                current = ConvertToFeedbackState(_feedbackFlags);
                currentChangeId = _feedbackChangeCount;
            }
        }

        /// <summary>
        /// Before any reading, both values come from zeroed flags and read AllOff.
        /// </summary>
        public void GetFeedbackState(out FeedbackStateEnum previous, out FeedbackStateEnum current)
        {
            lock (_lockFeedback)
            {
                previous = ConvertToFeedbackState(_previousFeedbackFlags);
                current = ConvertToFeedbackState(_feedbackFlags);
            }
        }
    }
}
