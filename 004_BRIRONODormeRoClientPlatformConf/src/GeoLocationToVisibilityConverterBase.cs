/*
 * Shows an element only while the bound geolocation mode equals the mode a subclass passes to the
 * constructor, and turns a visibility back into a mode.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public abstract class GeoLocationToVisibilityConverterBase : IValueConverter
    {
        private GeolocationModesCF Match;

        protected GeoLocationToVisibilityConverterBase(GeolocationModesCF match)
        {
            Match = match;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (GeolocationModesCF)value == Match ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible yields the matched mode, and Hidden or Collapsed yield Disable; the result
            // is cast to the settings' GeoLocationMode type, not to GeolocationModesCF.
            return (Shared.KioSettings.Browser.GeoLocation.GeoLocationMode)(((Visibility)value) == Visibility.Visible ? Match : GeolocationModesCF.Disable);
        }
    }
}
