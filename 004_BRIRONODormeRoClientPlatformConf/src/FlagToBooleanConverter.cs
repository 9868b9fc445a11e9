/*
 * Binds one bit of an integer-backed flags enum to a boolean. Convert tests the parameter bit and
 * caches the whole value in target, and ConvertBack edits that cached value, so it depends on an
 * earlier Convert on the same instance.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class FlagToBooleanConverter : IValueConverter
    {
        private int target;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int flag = System.Convert.ToInt32(parameter);           

            target = System.Convert.ToInt32(value);
            // Parameter 4 with value 6 (binary 110) gives 4 & 6 = 4, so the result is true.
            return (flag & target) != 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int flag = System.Convert.ToInt32(parameter); 

            // Sets or clears the flag from the checked state, keeping the other cached flags.
            if (value is bool && (bool)value)
                target |= flag;
            else
                target &= ~flag;

            return Enum.ToObject(targetType, target);
        }
    }
}
