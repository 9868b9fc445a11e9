/*
 * Converts a TimeSpan to whole seconds for an int or int? target and back. It throws
 * InvalidOperationException whenever the target type or the value has the wrong type.
 */
using System;
using System.Windows.Data;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    [ValueConversion(typeof(TimeSpan), typeof(int))]
    public class TimespanToSecondsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(int) && targetType != typeof(int?))
            {
                throw new InvalidOperationException("The target must be an int");
            }


            if (!(value is TimeSpan))
            {
                throw new InvalidOperationException("The value must be a TimeSpan");
            }

            // Rounding is half to even: 1.5 s gives 2, 2.5 s also gives 2, and 2.4 s gives 2.
            return (int)Math.Round(((TimeSpan)value).TotalSeconds, 0);
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(TimeSpan))
            {
                throw new InvalidOperationException("The target must be a TimeSpan");
            }

            // A null input maps to zero seconds instead of failing the type check below.
            if (value == null)
            {
                return TimeSpan.FromSeconds(0);
            }

            // A boxed int? that has a value passes this check, since it boxes as a plain int.
            if (!(value is int))
            {
                throw new InvalidOperationException("The value must be an int");
            }

            return TimeSpan.FromSeconds((int)value);
        }
    }
}
