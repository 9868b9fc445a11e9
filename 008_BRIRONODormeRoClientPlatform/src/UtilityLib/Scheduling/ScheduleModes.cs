namespace BRIRONO.Shared.UtilityLib.Scheduling
{
    /// <summary>How a schedule repeats.</summary>
    public enum ScheduleModes
    {
        /// <summary>Once, at the start date and time.</summary>
        Manual = 0,
        /// <summary>Every Interval hours.</summary>
        Hourly,
        /// <summary>Every Interval days.</summary>
        Daily,
        /// <summary>On the chosen days of every Interval-th week.</summary>
        Weekly,
        /// <summary>On day DayOfMonth of every Interval-th month (the last day when the month is shorter).</summary>
        MonthlySpecificDay,
        /// <summary>On the DayOfMonth-th chosen weekday (5: the last) of every Interval-th month.</summary>
        MonthlyDynamicDay,
    }
}
