/*
 * Adds a dirty flag to the shared schedule: each property change marks it dirty and re-raises a
 * change for the description, and when Days changes (or an unnamed change occurs) the handler
 * moves to the current weekday collection, so edits inside it also mark the schedule dirty.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using BRIRONO.Shared.UtilityLib.Scheduling;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.Scheduling
{
    [Serializable]
    internal class Schedule : BRIRONO.Shared.UtilityLib.Scheduling.Schedule, IObjectDirty
    {
        private WeekdayCollection _cachedDays;

        public Schedule()
        {
        }

        protected Schedule(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected override void NotifyPropertyChanged(string propertyName = null)
        {
            Dirty = true;

            base.NotifyPropertyChanged(propertyName);

            // Without this guard the call below would recurse endlessly.
            if (propertyName == "ScheduleDescription")
                return;

            NotifyPropertyChanged("ScheduleDescription");

            // A null or empty name signals that any property may have changed, including a new
            // Days instance.
            if (!string.IsNullOrEmpty(propertyName) && propertyName != "Days")
                return;

            // Insure we don't hook multiple times for changed days collection instance.
            if (_cachedDays != default(WeekdayCollection))
                _cachedDays.PropertyChanged -= Days_PropertyChanged;

            _cachedDays = Days;

            if (_cachedDays != default(WeekdayCollection))
                _cachedDays.PropertyChanged += Days_PropertyChanged;
        }

        /// <summary>
        /// Built from ToString, so any property change can alter it.
        /// </summary>
        public string ScheduleDescription => ToString();

        private void Days_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Dirty = true;
        }

        /// <summary>
        /// Excluded from JSON serialization by Newtonsoft.
        /// </summary>
        [JsonIgnore]
        public bool Dirty { get; set; }
    }
}
