/*
 * Converts a SendDataMethodTypes value to its int and back by parsing the value's text, so both
 * enum members and numeric input are accepted.
 */
using System;
using System.Windows.Data;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.InputDevice;
namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    [ValueConversion(typeof(SendDataMethodTypes), typeof(int))]
    public class SendDataMethodTypesEnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int result = 0;

            // Enum.Parse takes either a member name or a number string, so an enum value and an
            // int both come out as the member's int; a null value throws on ToString.
            result = (int)Enum.Parse(typeof(SendDataMethodTypes), value.ToString());

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            SendDataMethodTypes result = 0;

            result = (SendDataMethodTypes)Enum.Parse(typeof(SendDataMethodTypes), value.ToString());
            return result;
        }

    }
}
