using System;

namespace BRIRONO.Shared.UtilityLib.Scheduling
{
    /// <summary>One run of a schedule, from Start to End; equal when both times are.</summary>
    public class ScheduleOccurrence
    {
        public ScheduleOccurrence(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }

        /// <summary>True while the time falls inside this run.</summary>
        public bool CheckDateTime(DateTime dateTime)
        {
            return dateTime >= Start && dateTime < End;
        }

        public static bool operator ==(ScheduleOccurrence a, ScheduleOccurrence b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return ReferenceEquals(a, b);
            return a.Start == b.Start && a.End == b.End;
        }

        public static bool operator !=(ScheduleOccurrence a, ScheduleOccurrence b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as ScheduleOccurrence;
        }

        public override int GetHashCode()
        {
            return Start.GetHashCode() ^ End.GetHashCode();
        }
    }
}
