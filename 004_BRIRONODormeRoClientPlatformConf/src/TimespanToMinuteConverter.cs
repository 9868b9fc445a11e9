/*
 * Converts a TimeSpan to whole minutes for an int or int? target and back. It throws
 * InvalidOperationException whenever the target type or the value has the wrong type.
 */
using System;
using System.Windows.Data;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    [ValueConversion(typeof(TimeSpan), typeof(int))]
    public class TimespanToMinuteConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(int) && targetType != typeof(int?))
            {
                throw new InvalidOperationException("The target must be a int");
            }



            if (!(value is TimeSpan))
            {
                throw new InvalidOperationException("The value must be a TimeSpan");
            }



            // Math.Round defaults to rounding half to even: 90 s (1.5 min) gives 2, and 150 s (2.5
            // min) also gives 2.
            return (int)Math.Round(((TimeSpan)value).TotalMinutes, 0);
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(TimeSpan))
            {
                throw new InvalidOperationException("The target must be a TimeSpan");
            }

            // A null input becomes zero minutes instead of failing the type check below.
            if (value == null)
            {
                return TimeSpan.FromMinutes(0);
            }


            // A boxed int? that has a value passes this check, since it boxes as a plain int.
            if (!(value is int))
            {
                throw new InvalidOperationException("The value must be a int");
            }



            return TimeSpan.FromMinutes((int)value);
        }
    }
}
