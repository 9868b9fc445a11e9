using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool {
    /*
do not use ConverterParameter as you can not pass a form of Binding or like Markup extenion
*/
    public class SpecialConverterForSecondaryMonitorStartPage : IMultiValueConverter {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            // Missing or mistyped inputs (such as an unset value) fall back to false, SimpleLooper and 0 monitors.
            var showAttractScreen = values[0] as bool? ?? false;
            var attractModeType = values[1] as AttractDisplay.AttractModes? ?? AttractDisplay.AttractModes.SimpleLooper;
            var additionalMonitorsActive = values[2] as int? ?? 0;

            // Shown when the attract screen is on, when the screen saver mode is used, or when web
            // page mode runs without extra monitors.
            if (showAttractScreen) {
                return Visibility.Visible;
            } else if (attractModeType == AttractDisplay.AttractModes.SimpleLooper) {
                return Visibility.Visible;
            } else if (attractModeType == AttractDisplay.AttractModes.AttractList && additionalMonitorsActive == 0) {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }

    }
}
