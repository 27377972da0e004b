/*
 * Describes a power plan tagged with a ChSocCode: a start time, a slot length in minutes and one
 * power value per slot. It answers which power applies at a given time and how long remains until
 * the next slot boundary. ScheduleEnd bounds both lookups. GetPlannedPower logs and returns 0 for
 * any time it cannot place, while GetRemainingTimeInTimeSlot returns zero outside the schedule.
 */
using System;
using System.Text;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;


namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class DsmSchedule
    {
        /// <summary>
        /// One logger shared by all instances; only GetPlannedPower writes to it.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public int Id;

        public string ChSocCode;
        public DsmScheduleTypeEnum ScheduleType;
        public DateTime ScheduleStart;
        /// <summary>
        /// Minutes per slot; both lookups divide elapsed minutes by it.
        /// </summary>
        public int TimeSlotLength;
        /// <summary>
        /// One value per slot in order: Power[i] covers minutes i*TimeSlotLength up to
        /// (i+1)*TimeSlotLength after ScheduleStart.
        /// </summary>
        public float[] Power;

        /// <summary>
        /// Cyclic schedules have no end. Otherwise the end is the start plus slot count times slot
        /// length, e.g. 4 slots of 15 minutes from 10:00 end at 11:00. A null Power ends the
        /// schedule at its start.
        /// </summary>
        public DateTime? ScheduleEnd
        {
            get
            {
                if(ScheduleType == DsmScheduleTypeEnum.Cyclic)
                {
                    return null;
                }
                else if(Power == null)
                {
                    return ScheduleStart;
                }
                else
                {
                    TimeSpan period = TimeSpan.FromMinutes(Power.Length * TimeSlotLength);
                    DateTime newTime = ScheduleStart.Add(period);
                    return newTime;
                }
            }
        }

        /// <summary>
        /// Gets the planned power at the specified time.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns>
        /// The planned power of the time slot that contains the time.
        /// </returns>
        public float GetPlannedPower(DateTime time)
        {
            if(Power == null)
            {
                _log.Error("GetPlannedPower: Power array is null");
                return 0;
            }

            if(time < ScheduleStart)
            {
                _log.Error("Time ({0}) is smaller than ScheduleStart ({1})", time, ScheduleStart);
                return 0;
            }

            // The check uses >, so a time equal to ScheduleEnd passes here. For OneTime its slot
            // number then equals Power.Length, and the length check below returns 0.
            if (ScheduleEnd != null && time > ScheduleEnd)
            {
                _log.Error("Time ({0}) is greater than ScheduleEnd ({1})", time, ScheduleEnd);
                return 0;
            }

            try
            {
                TimeSpan elapsed = time.Subtract(ScheduleStart);
                int TimeSlotNumber = (int)Math.Floor(elapsed.TotalMinutes / TimeSlotLength);

                if (ScheduleType == DsmScheduleTypeEnum.OneTime)
                {
                    if (Power.Length <= TimeSlotNumber)
                    {
                        _log.Error("TimeSlotNumber was {0}, but Power.Length was {1}", TimeSlotNumber, Power.Length);
                        return 0;
                    }

                    return Power[TimeSlotNumber];
                }
                else
                {
                    // Every type except OneTime wraps. With 3 slots of 10 minutes, 47 minutes
                    // elapsed gives slot 4, and 4 % 3 = 1 selects Power[1]. An empty Power makes
                    // the modulo throw, and the catch turns that into 0.
                    int pos = TimeSlotNumber % Power.Length;
                    return Power[pos];
                }
            }
            catch(Exception e)
            {
                _log.ErrorException("", e);
                return 0;
            }
        }

        /// <summary>
        /// Gets the remaining time until the end of the planned time slot.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        public TimeSpan GetRemainingTimeInTimeSlot(DateTime time)
        {
            // Outside the schedule the remaining time is zero.
            if(time < ScheduleStart)
            {
                return new TimeSpan();
            }

            if (ScheduleEnd != null && time > ScheduleEnd)
            {
                return new TimeSpan();
            }

            // Power is not needed here, because the start and the slot length alone fix the slot
            // boundaries. This also holds for cyclic plans, whose slots repeat at the same
            // spacing.
            TimeSpan elapsed = time.Subtract(ScheduleStart);
            // Floor plus one gives the next boundary, e.g. 37 minutes with 15-minute slots gives
            // 45, leaving 8 minutes. Exactly on a boundary it gives a full slot, as that instant
            // starts a new slot.
            int TimeSlotNumber = (int)Math.Floor(elapsed.TotalMinutes / TimeSlotLength) + 1;
            DateTime nextTimeslotStart = ScheduleStart.Add(TimeSpan.FromMinutes(TimeSlotNumber * TimeSlotLength));
            TimeSpan timeLeft = nextTimeslotStart.Subtract(time);
            return timeLeft;
        }

        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            // Writes the type, ChSocCode, id, start, slot length and then each power value
            // followed by a space; a null Power leaves the value list empty.
            b.Append(ScheduleType.ToString()).Append(" (soc ").Append(ChSocCode).Append(") #").Append(Id);
            b.Append(" Starts: ").Append(ScheduleStart.ToString("dd.MM.yyyy HH:mm:ss"));
            b.Append(" Timeslot: ").Append(this.TimeSlotLength).Append("min Values: ");
            if (this.Power != null)
            {
                foreach(float f in this.Power)
                {
                    b.Append(f).Append(" ");
                }
            }
            return b.ToString();
        }
    }
}
