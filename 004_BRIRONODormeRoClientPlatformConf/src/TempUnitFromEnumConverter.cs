/*
 * Shows a temperature unit as the single letter C or F in a one-way WPF binding.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.WatchportT_H;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool {
    public class TempUnitFromEnumConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Unboxing throws for null, and any enum number other than the two handled units
            // reaches the ArgumentException below.
            var statusCode = (TempUnit)value;
            if (statusCode == TempUnit.Celsius) return "C";
            if (statusCode == TempUnit.Fahrenheit) return "F";
            throw new ArgumentException("Unknown TempUnit: " + value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
