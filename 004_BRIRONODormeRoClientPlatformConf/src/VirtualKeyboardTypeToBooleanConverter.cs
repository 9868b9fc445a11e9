using System;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserInterface;
using System.Windows.Data;
using System.Globalization;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Any keyboard type other than None counts as on.
    /// </summary>
    public sealed class VirtualKeyboardTypeToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = (VirtualKeyboardType)value != VirtualKeyboardType.None;
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Turning the option on always selects Legacy, whichever enabled type was
            // stored before.
            var result = (bool)value ? VirtualKeyboardType.Legacy : VirtualKeyboardType.None;
            return result;
        }
    }
}
