using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace BRIRONO.Shared.UtilityLib.Scheduling
{
    /// <summary>A yes or no for each day of the week.</summary>
    public class WeekdayCollection : INotifyPropertyChanged
    {
        [JsonProperty("days")]
        private bool[] _days = new bool[7];

        public event PropertyChangedEventHandler PropertyChanged;

        public bool this[DayOfWeek day]
        {
            get { return _days[(int)day]; }
            set
            {
                _days[(int)day] = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(day.ToString()));
            }
        }
    }
}
