/*
 * Adapts a Schedule for two-way binding: each property reads from or writes into the wrapped
 * Schedule and raises change notifications, and a change event from the Schedule re-raises them
 * all. The recurrence mode is held twice: Schedule.Mode is the live value and LastMode remembers
 * the last non-manual choice, so turning repeat off and on restores it. The schedule's end is one
 * of three options (no end date, after a number of occurrences, on a date), kept in two flags plus
 * ActiveEndDate. SetEndDate recomputes ActiveEndDate from the chosen option and runs after most
 * edits that could move it. Assign Schedule before using any setter, since setters use it without
 * a null check while getters fall back to defaults.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Scheduling;
using System;
using ScheduleModes = BRIRONO.Shared.UtilityLib.Scheduling.ScheduleModes;
using ScheduleOccurrence = BRIRONO.Shared.UtilityLib.Scheduling.ScheduleOccurrence;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    class SchedulerViewModel : PropertyNotifyBase
    {
        Schedule _schedule;
        bool _repeatEnabled;
        /// <summary>
        /// The PropertyChanged subscription moves only when the instance changes, but mode and end
        /// date are always re-read and every property re-raised, so assigning the same instance
        /// again refreshes all bindings.
        /// </summary>
        public Schedule Schedule
        {
            get
            {
                return _schedule;
            }
            set
            {
                if (_schedule != value)
                {
                    if (_schedule != null)
                    {
                        _schedule.PropertyChanged -= _schedule_PropertyChanged;
                    }
                    if (value != null)
                    {
                        value.PropertyChanged += _schedule_PropertyChanged;
                    }
                }
                _schedule = value;
                if (value != null)
                {
                    // Manual means repeat is off, so it is not remembered; LastMode keeps its
                    // previous value, Hourly at first.
                    if (_schedule.Mode != ScheduleModes.Manual)
                    {
                        _lastMode = _schedule.Mode;
                    }
                    // DateTime.MaxValue marks an open-ended schedule; the temporary end date then
                    // starts at now so the date option has a value, otherwise the stored date is
                    // used and the on-date option selected. Loading never selects the
                    // after-occurrences option, since its count lives only in this view model.
                    if (_schedule.ActiveEndDate == DateTime.MaxValue)
                    {
                        _tempEndDate = DateTime.Now;
                        // Going through the property setter clears the other end flags and writes
                        // MaxValue again, leaving the stored end unchanged.
                        IsNoEndDate = true;
                    }
                    else
                    {
                        _tempEndDate = _schedule.ActiveEndDate;
                        IsEndsOnDate = true;
                    }
                }

                // Schedule is raised first, then every derived property, so bindings read values
                // from the new instance.
                OnPropertyChanged("Schedule");
                AllPropertiesChanges();
            }
        }

        /// <summary>
        /// One change inside the Schedule can move several derived values at once, so all of them
        /// are re-raised together.
        /// </summary>
        void _schedule_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            AllPropertiesChanges();
        }
        private void AllPropertiesChanges()
        {
            OnPropertyChanged(nameof(StartTime));
            OnPropertyChanged(nameof(DurationDays));
            OnPropertyChanged(nameof(DurationHours));
            OnPropertyChanged(nameof(DurationMinutes));
            OnPropertyChanged(nameof(IsHourly));
            OnPropertyChanged(nameof(IsDaily));
            OnPropertyChanged(nameof(IsWeekly));
            OnPropertyChanged(nameof(IsMonthly));
            OnPropertyChanged(nameof(IsMonthlySpecificDay));
            OnPropertyChanged(nameof(IsMonthlyDynamicDay));
            OnPropertyChanged(nameof(LastMode));
            OnPropertyChanged(nameof(RepeatEnabled));
            OnPropertyChanged(nameof(RepeatInterval));
            OnPropertyChanged(nameof(RepeatingMonthlyDayOfMonth));
            OnPropertyChanged(nameof(RepeatingMonthlyWeekday));
            OnPropertyChanged(nameof(IsNoEndDate));
            OnPropertyChanged(nameof(IsEndsAfterOccurrences));
            OnPropertyChanged(nameof(IsEndsOnDate));
            OnPropertyChanged(nameof(IsWeeklySunday));
            OnPropertyChanged(nameof(IsWeeklyMonday));
            OnPropertyChanged(nameof(IsWeeklyTuesday));
            OnPropertyChanged(nameof(IsWeeklyWednesday));
            OnPropertyChanged(nameof(IsWeeklyThursday));
            OnPropertyChanged(nameof(IsWeeklyFriday));
            OnPropertyChanged(nameof(IsWeeklySaturday));
        }

        /// <summary>
        /// Schedule keeps only a time of day; it is shown as a DateTime on 1 January of year 1,
        /// e.g. 08:30 becomes 0001-01-01 08:30.
        /// </summary>
        public DateTime? StartTime
        {
            get
            {
                if (Schedule == null)
                {
                    // Without a schedule the current date and time is shown.
                    return DateTime.Now;
                }
                return new DateTime(Schedule.StartTime.Ticks);
            }
            set
            {
                // Only the time of day is kept from the picked value and null is ignored, but the
                // end date is still recomputed because the after-occurrences end depends on
                // occurrence times.
                if (value.HasValue)
                {
                    Schedule.StartTime = value.Value.TimeOfDay;
                }
                OnPropertyChanged(nameof(StartTime));
                SetEndDate();
            }
        }
        public Int32 DurationDays
        {
            get
            {
                if (Schedule == null)
                {
                    return 0;
                }
                return Schedule.Duration.Days;
            }
            set
            {
                // Each duration part is rebuilt with the other two read back from the current
                // duration and seconds set to zero. TimeSpan normalises overflow: from 1 day 0 h
                // 30 min, setting hours to 25 gives 2 days 1 h 30 min, and the getters then report
                // 2 and 1.
                Schedule.Duration = new TimeSpan(value, DurationHours, DurationMinutes, 0);
                OnPropertyChanged(nameof(DurationDays));
                // Schedule is raised too so views bound to the whole schedule refresh.
                OnPropertyChanged(nameof(Schedule));
            }
        }
        public Int32 DurationHours
        {
            get
            {
                if (_schedule == null)
                {
                    return 0;
                }
                return _schedule.Duration.Hours;
            }
            set
            {
                _schedule.Duration = new TimeSpan(DurationDays, value, DurationMinutes, 0);
                OnPropertyChanged(nameof(DurationHours));
                OnPropertyChanged(nameof(Schedule));
            }
        }
        public Int32 DurationMinutes
        {
            get
            {
                if (_schedule == null)
                {
                    return 0;
                }
                return _schedule.Duration.Minutes;
            }
            set
            {
                _schedule.Duration = new TimeSpan(DurationDays, DurationHours, value, 0);
                OnPropertyChanged(nameof(DurationMinutes));
                OnPropertyChanged(nameof(Schedule));
            }
        }
        /// <summary>
        /// Last non-manual mode, restored when repeat is turned back on; starts as Hourly.
        /// </summary>
        ScheduleModes _lastMode = ScheduleModes.Hourly;
        public ScheduleModes LastMode
        {
            get
            {
                return _lastMode;
            }
            // Writing LastMode also writes Schedule.Mode, so choosing a frequency turns repeat on
            // even when the schedule was Manual, and the end date is then recomputed for the new
            // mode.
            set
            {
                _lastMode = value;
                Schedule.Mode = value;
                OnPropertyChanged(nameof(LastMode));
                SetEndDate();
            }
        }
        public Boolean RepeatEnabled
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                // Repeat state is derived from the mode: Manual means off.
                return Schedule.Mode != ScheduleModes.Manual;
            }
            set
            {
                _repeatEnabled = value;
                // Turning repeat on restores LastMode; turning it off writes Manual and leaves
                // LastMode untouched for the next toggle.
                if (value)
                {
                    Schedule.Mode = LastMode;
                }
                else
                {
                    Schedule.Mode = ScheduleModes.Manual;
                }
                OnPropertyChanged(nameof(RepeatEnabled));
                OnPropertyChanged(nameof(Schedule));
            }
        }
        public Int16 RepeatInterval
        {
            get
            {
                if (Schedule == null)
                {
                    return 0;
                }
                return Schedule.Interval;
            }
            set
            {
                Schedule.Interval = value;
                OnPropertyChanged(nameof(RepeatInterval));
                SetEndDate();
            }
        }
        public Int32 RepeatingMonthlyDayOfMonth
        {
            get
            {
                if (Schedule == null)
                {
                    return 0;
                }
                return Schedule.DayOfMonth;
            }
            set
            {
                Schedule.DayOfMonth = value;
                OnPropertyChanged(nameof(RepeatingMonthlyDayOfMonth));
                SetEndDate();
            }
        }
        /// <summary>
        /// Each weekday property maps to one entry of Schedule.Days, so several days can be
        /// selected at once for weekly repetition.
        /// </summary>
        public Boolean IsWeeklySunday
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Days[DayOfWeek.Sunday];
            }
            set
            {
                Schedule.Days[DayOfWeek.Sunday] = value;
                OnPropertyChanged(nameof(IsWeeklySunday));
                SetEndDate();
            }
        }
        public Boolean IsWeeklyMonday
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Days[DayOfWeek.Monday];
            }
            set
            {
                Schedule.Days[DayOfWeek.Monday] = value;
                OnPropertyChanged(nameof(IsWeeklyMonday));
                SetEndDate();
            }
        }
        public Boolean IsWeeklyTuesday
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Days[DayOfWeek.Tuesday];
            }
            set
            {
                Schedule.Days[DayOfWeek.Tuesday] = value;
                OnPropertyChanged(nameof(IsWeeklyTuesday));
                SetEndDate();
            }
        }
        public Boolean IsWeeklyWednesday
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Days[DayOfWeek.Wednesday];
            }
            set
            {
                Schedule.Days[DayOfWeek.Wednesday] = value;
                OnPropertyChanged(nameof(IsWeeklyWednesday));
                SetEndDate();
            }
        }
        public Boolean IsWeeklyThursday
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Days[DayOfWeek.Thursday];
            }
            set
            {
                Schedule.Days[DayOfWeek.Thursday] = value;
                OnPropertyChanged(nameof(IsWeeklyThursday));
                SetEndDate();
            }
        }
        public Boolean IsWeeklyFriday
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Days[DayOfWeek.Friday];
            }
            set
            {
                Schedule.Days[DayOfWeek.Friday] = value;
                OnPropertyChanged(nameof(IsWeeklyFriday));
                SetEndDate();
            }
        }
        public Boolean IsWeeklySaturday
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Days[DayOfWeek.Saturday];
            }
            set
            {
                Schedule.Days[DayOfWeek.Saturday] = value;
                OnPropertyChanged(nameof(IsWeeklySaturday));
                SetEndDate();
            }
        }
        /// <summary>
        /// Reads Days as a single choice: returns the DayOfWeek number of the first set day, Sunday
        /// = 0 to Saturday = 6, so Tuesday and Thursday set gives 2 and none set gives 0.
        /// </summary>
        public Int32 RepeatingMonthlyWeekday
        {
            get
            {
                if (Schedule == null)
                {
                    return 0;
                }
                for (int i = 0; i < 7; i++)
                {
                    if (Schedule.Days[(DayOfWeek)i])
                    {
                        return i;
                    }
                }
                return 0;
            }
            set
            {
                // All seven days are cleared before the chosen one is set, which overwrites any
                // weekly selection.
                for (int i = 0; i < 7; i++)
                {
                    Schedule.Days[(DayOfWeek)i] = false;
                }
                Schedule.Days[(DayOfWeek)value] = true;
                OnPropertyChanged(nameof(RepeatingMonthlyWeekday));
                SetEndDate();
            }
        }
        /// <summary>
        /// Mode flags act like radio buttons: true selects the mode through LastMode, false is
        /// ignored because selecting another option does the switch.
        /// </summary>
        public Boolean IsHourly
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Mode == ScheduleModes.Hourly;
            }
            set
            {
                if (value)
                {
                    LastMode = ScheduleModes.Hourly;
                }
                OnPropertyChanged(nameof(IsHourly));
                SetEndDate();
            }
        }
        public Boolean IsDaily
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Mode == ScheduleModes.Daily;
            }
            set
            {
                if (value)
                {
                    LastMode = ScheduleModes.Daily;
                }
                OnPropertyChanged(nameof(IsDaily));
                SetEndDate();
            }
        }
        public Boolean IsWeekly
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Mode == ScheduleModes.Weekly;
            }
            set
            {
                if (value)
                {
                    LastMode = ScheduleModes.Weekly;
                }
                OnPropertyChanged(nameof(IsWeekly));
            }
        }
        /// <summary>
        /// Covers both monthly variants; selecting it picks the specific-day variant.
        /// </summary>
        public Boolean IsMonthly
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Mode == ScheduleModes.MonthlySpecificDay || Schedule.Mode == ScheduleModes.MonthlyDynamicDay;
            }
            set
            {
                if (value)
                {
                    IsMonthlySpecificDay = true;
                }
                OnPropertyChanged(nameof(IsMonthly));
            }
        }
        public Boolean IsMonthlySpecificDay
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Mode == ScheduleModes.MonthlySpecificDay;
            }
            set
            {
                if (value)
                {
                    LastMode = ScheduleModes.MonthlySpecificDay;
                }
                OnPropertyChanged(nameof(IsMonthlySpecificDay));
            }
        }
        public Boolean IsMonthlyDynamicDay
        {
            get
            {
                if (Schedule == null)
                {
                    return false;
                }
                return Schedule.Mode == ScheduleModes.MonthlyDynamicDay;
            }
            set
            {
                if (value)
                {
                    // Before switching to the dynamic-day variant, a day-of-month above 5 is reset
                    // to 1, e.g. 15 becomes 1 while 3 is kept.
                    if (RepeatingMonthlyDayOfMonth > 5)
                    {
                        RepeatingMonthlyDayOfMonth = 1;
                    }
                    LastMode = ScheduleModes.MonthlyDynamicDay;

                }
                OnPropertyChanged(nameof(IsMonthlyDynamicDay));
            }
        }
        /// <summary>
        /// Reports true without a schedule; otherwise true only when ActiveEndDate is MaxValue and
        /// neither other end flag is set.
        /// </summary>
        public Boolean IsNoEndDate
        {
            get
            {
                if (_schedule == null)
                {
                    return true;
                }
                return Schedule.ActiveEndDate == DateTime.MaxValue && !IsEndsOnDate && !IsEndsAfterOccurrences;
            }
            set
            {
                // Only true acts, clearing both flags and writing MaxValue; false changes nothing
                // here and is reached by selecting another option.
                if (value)
                {
                    IsEndsAfterOccurrences = false;
                    IsEndsOnDate = false;
                    Schedule.ActiveEndDate = DateTime.MaxValue;
                    OnPropertyChanged(nameof(IsNoEndDate));
                    OnPropertyChanged(nameof(Schedule));
                }
            }
        }
        public Boolean IsEndsAfterOccurrences
        {
            get
            {
                return _isEndsAfterOccurrences;
            }
            set
            {
                // The flag is stored before SetEndDate runs so the getters it reads see the new
                // choice.
                _isEndsAfterOccurrences = value;
                if (value)
                {
                    IsEndsOnDate = false;
                    SetEndDate();
                }
                OnPropertyChanged(nameof(IsEndsAfterOccurrences));
                OnPropertyChanged(nameof(IsNoEndDate));
                OnPropertyChanged(nameof(Schedule));
            }
        }
        public Boolean IsEndsOnDate
        {
            get
            {
                return _isEndsOnDate;
            }
            set
            {
                _isEndsOnDate = value;
                if (value)
                {
                    IsEndsAfterOccurrences = false;
                    // IsNoEndDate reads false from here on because _isEndsOnDate is already set.
                    IsNoEndDate = false;
                    SetEndDate();
                }
                OnPropertyChanged(nameof(IsEndsOnDate));
                OnPropertyChanged(nameof(IsNoEndDate));
                OnPropertyChanged(nameof(Schedule));
            }
        }
        /// <summary>
        /// Number of occurrences for the after-occurrences option; starts at 1.
        /// </summary>
        int _endOccurrenceCount = 1;
        public int EndOccurrenceCount
        {
            get
            {
                return _endOccurrenceCount;
            }
            set
            {
                _endOccurrenceCount = value;
                OnPropertyChanged(nameof(EndOccurrenceCount));
                SetEndDate();
            }
        }
        bool _isEndsAfterOccurrences;
        bool _isEndsOnDate;
        /// <summary>
        /// Requires a Schedule. The three checks are independent; the end-option setters keep at
        /// most one of the two flags set.
        /// </summary>
        public void SetEndDate()
        {
            if (IsNoEndDate)
            {
                Schedule.ActiveEndDate = DateTime.MaxValue;
            }
            if (IsEndsAfterOccurrences)
            {
                ScheduleOccurrence endOccurrence = null;
                DateTime seek = Schedule.ActiveStartDate;
                // The end is reset to MaxValue, then EndOccurrenceCount searches run from
                // ActiveStartDate, each starting at the previous result's start. With a count of 3
                // the end becomes the start returned by the third call; with 0 the loop is skipped
                // and the end is ActiveStartDate.
                Schedule.ActiveEndDate = DateTime.MaxValue;
                for (int i = 0; i < EndOccurrenceCount; i++)
                {
                    Schedule.GetNextOccurrence(seek, out endOccurrence);
                    seek = endOccurrence.Start;
                }
                // Assigning through TempEndDate also writes ActiveEndDate and notifies the view.
                TempEndDate = seek;
            }
            if (IsEndsOnDate)
            {
                Schedule.ActiveEndDate = TempEndDate;
            }
        }
        /// <summary>
        /// Date shown for the on-date option; choosing no end date leaves it untouched so it can be
        /// applied again.
        /// </summary>
        DateTime _tempEndDate = DateTime.Now;
        public DateTime TempEndDate
        {
            get
            {
                return _tempEndDate;
            }
            set
            {
                // ActiveEndDate is written at once, whichever end option is selected.
                _tempEndDate = value;
                Schedule.ActiveEndDate = _tempEndDate;
                OnPropertyChanged(nameof(TempEndDate));
                OnPropertyChanged(nameof(Schedule));
            }
        }
    }
}
