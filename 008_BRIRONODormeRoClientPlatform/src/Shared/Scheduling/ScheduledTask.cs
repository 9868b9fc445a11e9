/*
 * Holds a description, a task kind and a schedule, and raises change notifications when they are
 * set. CheckNow is meant to be polled repeatedly: it compares the schedule with the current time
 * and keeps the last and next occurrences between calls, so the result depends on earlier calls.
 * With a positive duration, the first check inside an occurrence returns Start and later checks
 * inside the same occurrence return Active. Without a duration, Start is returned once, when the
 * clock passes the cached next occurrence's start.
 */
using BRIRONO.Shared.UtilityLib.Scheduling;
using Newtonsoft.Json;
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.Scheduling
{
    internal sealed class ScheduledTask : PropertyNotifyBase
    {
        string _description = "";
        Tasks _task;
        Schedule _schedule = new Schedule();
        ScheduleOccurrence _lastOccurrence;
        ScheduleOccurrence _nextOccurrence;

        public string Description
        {
            get { return _description ?? ""; }
            set
            {
                _description = value ?? "";
                OnPropertyChanged("Description");
            }
        }
        public Tasks Task
        {
            get { return _task; }
            set
            {
                _task = value;
                OnPropertyChanged("Task");
                OnPropertyChanged("SupportsDuration");
                // Task kinds that do not support duration get a zero Schedule.Duration, which
                // sends CheckNow down the instant-start path below.
                if (!SupportsDuration)
                {
                    Schedule.Duration = new TimeSpan(0, 0, 0, 0);
                    OnPropertyChanged("Schedule");
                }
            }
        }
        /// <summary>
        /// Derived from Task and not serialized; the Task setter raises its change notification.
        /// </summary>
        [JsonIgnore]
        public bool SupportsDuration
        {
            get
            {
                switch (Task)
                {
                    case Tasks.AllowScreenSleep:
                    case Tasks.AllowKioskSleep:
                        return true;

                    default:
                        return false;
                }
            }
        }
        public Schedule Schedule
        {
            get { return _schedule; }
            set
            {
                _schedule = value;
                OnPropertyChanged("Schedule");
            }
        }

        public ScheduleState CheckNow()
        {
            ScheduleOccurrence occurrence;
            return CheckNow(out occurrence);
        }

        public ScheduleState CheckNow(out ScheduleOccurrence occurrence)
        {
            occurrence = null;
            Schedule schedule = Schedule;
            DateTime now = DateTime.Now;
            if ((object)schedule == null)
            {
                return ScheduleState.None;
            }
            // Duration path: CheckDateTime finds an occurrence that covers now, and comparing it
            // with the one stored in _lastOccurrence tells a fresh occurrence (Start) from a
            // repeat check of the same one (Active).
            if (schedule.Duration > TimeSpan.Zero)
            {
                ScheduleOccurrence occ;
                if (!schedule.CheckDateTime(now, out occ))
                {
                    return ScheduleState.None;
                }
                occurrence = occ;
                if (_lastOccurrence == occ)
                {
                    return ScheduleState.Active;
                }
                _lastOccurrence = occ;
                return ScheduleState.Start;
            }
            // If the cached next occurrence is the one already reported, search again from one
            // tick after its start so it is not returned as Start a second time.
            if (_nextOccurrence == _lastOccurrence && _lastOccurrence != null)
            {
                schedule.GetNextOccurrence(_lastOccurrence.Start.AddTicks(1), out _nextOccurrence);
            }
            if (_nextOccurrence == null)
            {
                if (!schedule.GetNextOccurrence(now, out _nextOccurrence))
                {
                    return ScheduleState.Never;
                }
            }
            // Nothing fires before the start; for example, with the next start at 9:00 and now
            // 8:59, the result is None.
            if (now < _nextOccurrence.Start)
            {
                return ScheduleState.None;
            }
            // Report the reached occurrence and precompute the following one; if the search from
            // now returns the same occurrence again, search once more from one tick later.
            occurrence = _lastOccurrence = _nextOccurrence;
            if (schedule.GetNextOccurrence(now, out _nextOccurrence))
            {
                if (_nextOccurrence == _lastOccurrence)
                {
                    schedule.GetNextOccurrence(now.AddTicks(1), out _nextOccurrence);
                }
            }
            return ScheduleState.Start;
        }

        /// <summary>
        /// Describes the current state of an task schedule.
        /// </summary>
        public enum ScheduleState
        {
            /// <summary>
            /// All scheduled tasks that are off schedule.
            /// </summary>
            None,
            /// <summary>
            /// Scheduled tasks for which the end date has already expired.
            /// </summary>
            Never,
            /// <summary>
            /// A scheduled task who's start date has just begun.
            /// </summary>
            Start,
            /// <summary>
            /// A scheduled task who's duration date has begun but has not yet
            /// stopped.
            /// </summary>
            Active,
        }
    }
}
