using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Maps true and false to the two values given by the derived converter, and back.
    /// </summary>
    public abstract class BooleanConverter<T> : IValueConverter
    {
        protected BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }
        public T False { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? True : False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
        }
    }
}
