/*
 * Converts between enum values and their text or int forms, using the enum Type passed as the
 * binding parameter. Without a Type, Convert returns null and ConvertBack returns 0.
 */
using System;
using System.Windows.Data;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public class EnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Enum result = null;

            if (parameter is Type)
            {
                result = (Enum)Enum.Parse((Type)parameter, value.ToString());
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = 0;

            if (parameter is Type)
            {

                // The unboxing cast works only when the enum's underlying type is int; any other
                // underlying type throws InvalidCastException.
                result = (int)Enum.Parse((Type)parameter, value.ToString());
            }

            return result;
        }
    }
}
