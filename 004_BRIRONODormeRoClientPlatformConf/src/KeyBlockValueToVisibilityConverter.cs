/*
 * Shows an element only while the bound KeyBlock shares at least one bit with the KeyBlock passed
 * as the binding parameter; back-conversion is not supported.
 */
using System;
using System.Windows.Data;
using BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard;
using System.Windows;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class KeyblockValueToVisibilityConverter : IValueConverter
    {
        private KeyBlock target;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            KeyBlock flag = (KeyBlock)parameter;
            target = (KeyBlock)value;
            // Any overlap counts, so a parameter covering two bits shows the element even when
            // just one of them is set in the value.
            var result = (flag & target) != 0;

            return result ? Visibility.Visible : Visibility.Collapsed;                      
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
