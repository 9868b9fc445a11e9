using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace BRIRONO.Shared.UtilityLib.Scheduling
{
    /// <summary>
    /// When something happens: from a start date and time of day, repeating as Mode says, until
    /// the end date; each run lasts Duration.
    /// </summary>
    [Serializable]
    public class Schedule : INotifyPropertyChanged, ISerializable
    {
        private ScheduleModes _mode;
        private short _interval = 1;
        private int _dayOfMonth = 1;
        private TimeSpan _startTime;
        private TimeSpan _duration;
        private DateTime _activeStartDate = DateTime.Today;
        private DateTime _activeEndDate = DateTime.MaxValue;
        private WeekdayCollection _days = new WeekdayCollection();

        public event PropertyChangedEventHandler PropertyChanged;

        public Schedule() { }

        protected Schedule(SerializationInfo info, StreamingContext context)
        {
            _mode = (ScheduleModes)info.GetInt32("Mode");
            _interval = info.GetInt16("Interval");
            _dayOfMonth = info.GetInt32("DayOfMonth");
            _startTime = (TimeSpan)info.GetValue("StartTime", typeof(TimeSpan));
            _duration = (TimeSpan)info.GetValue("Duration", typeof(TimeSpan));
            _activeStartDate = info.GetDateTime("ActiveStartDate");
            _activeEndDate = info.GetDateTime("ActiveEndDate");
            _days = (WeekdayCollection)info.GetValue("Days", typeof(WeekdayCollection));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Mode", (int)_mode);
            info.AddValue("Interval", _interval);
            info.AddValue("DayOfMonth", _dayOfMonth);
            info.AddValue("StartTime", _startTime);
            info.AddValue("Duration", _duration);
            info.AddValue("ActiveStartDate", _activeStartDate);
            info.AddValue("ActiveEndDate", _activeEndDate);
            info.AddValue("Days", _days);
        }

        protected virtual void NotifyPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ScheduleModes Mode { get { return _mode; } set { _mode = value; NotifyPropertyChanged("Mode"); } }
        public short Interval { get { return _interval; } set { _interval = value; NotifyPropertyChanged("Interval"); } }
        public int DayOfMonth { get { return _dayOfMonth; } set { _dayOfMonth = value; NotifyPropertyChanged("DayOfMonth"); } }
        public TimeSpan StartTime { get { return _startTime; } set { _startTime = value; NotifyPropertyChanged("StartTime"); } }
        public TimeSpan Duration { get { return _duration; } set { _duration = value; NotifyPropertyChanged("Duration"); } }
        public DateTime ActiveStartDate { get { return _activeStartDate; } set { _activeStartDate = value; NotifyPropertyChanged("ActiveStartDate"); } }
        /// <summary>DateTime.MaxValue: no end.</summary>
        public DateTime ActiveEndDate { get { return _activeEndDate; } set { _activeEndDate = value; NotifyPropertyChanged("ActiveEndDate"); } }
        public WeekdayCollection Days { get { return _days; } set { _days = value; NotifyPropertyChanged("Days"); } }

        /// <summary>The first run that starts after the given time.</summary>
        public bool GetNextOccurrence(DateTime after, out ScheduleOccurrence occurrence)
        {
            foreach (DateTime start in Starts())
            {
                if (start > after)
                {
                    occurrence = new ScheduleOccurrence(start, start + Duration);
                    return true;
                }
            }
            occurrence = null;
            return false;
        }

        /// <summary>The run that is going on at the given time, if any.</summary>
        public bool CheckDateTime(DateTime dateTime, out ScheduleOccurrence occurrence)
        {
            occurrence = null;
            foreach (DateTime start in Starts())
            {
                if (start > dateTime)
                    break;
                if (dateTime < start + Duration)
                    occurrence = new ScheduleOccurrence(start, start + Duration);
            }
            return occurrence != null;
        }

        /// <summary>The start of every run, in order, up to the end date.</summary>
        private IEnumerable<DateTime> Starts()
        {
            int interval = Math.Max(1, (int)Interval);
            DateTime first = ActiveStartDate.Date + StartTime;
            foreach (DateTime start in CandidateStarts(first, interval))
            {
                if (start > ActiveEndDate || start.Year >= 9999)
                    yield break;
                if (start >= first)
                    yield return start;
            }
        }

        private IEnumerable<DateTime> CandidateStarts(DateTime first, int interval)
        {
            switch (Mode)
            {
                case ScheduleModes.Manual:
                    yield return first;
                    break;

                case ScheduleModes.Hourly:
                    for (DateTime t = first; ; t = t.AddHours(interval))
                        yield return t;

                case ScheduleModes.Daily:
                    for (DateTime t = first; ; t = t.AddDays(interval))
                        yield return t;

                case ScheduleModes.Weekly:
                    if (!AnyDay())
                        yield break;
                    for (DateTime week = first.Date.AddDays(-(int)first.DayOfWeek); ; week = week.AddDays(7 * interval))
                        for (int d = 0; d < 7; d++)
                            if (Days[(DayOfWeek)d])
                                yield return week.AddDays(d) + StartTime;

                case ScheduleModes.MonthlySpecificDay:
                    for (DateTime month = new DateTime(first.Year, first.Month, 1); ; month = month.AddMonths(interval))
                        yield return month.AddDays(Math.Min(Math.Max(1, DayOfMonth), DateTime.DaysInMonth(month.Year, month.Month)) - 1) + StartTime;

                case ScheduleModes.MonthlyDynamicDay:
                    if (!AnyDay())
                        yield break;
                    for (DateTime month = new DateTime(first.Year, first.Month, 1); ; month = month.AddMonths(interval))
                        yield return NthWeekday(month) + StartTime;
            }
        }

        private bool AnyDay()
        {
            for (int d = 0; d < 7; d++)
                if (Days[(DayOfWeek)d])
                    return true;
            return false;
        }

        // The DayOfMonth-th of the first chosen weekday in the month; 5 or more gives the last one.
        private DateTime NthWeekday(DateTime month)
        {
            int weekday = 0;
            while (!Days[(DayOfWeek)weekday])
                weekday++;
            DateTime day = month.AddDays((weekday - (int)month.DayOfWeek + 7) % 7);
            int nth = Math.Max(1, DayOfMonth);
            for (int n = 1; n < nth && day.AddDays(7).Month == month.Month; n++)
                day = day.AddDays(7);
            return day;
        }
    }
}
