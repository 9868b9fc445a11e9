/*
 * Binds one KwsSslIgnoreFlags flag to a boolean. Convert tests the parameter flag and caches the
 * whole value, and ConvertBack sets or clears just that flag in the cache and returns the result.
 */
using System;
using System.Windows.Data;
using BRIRONO.DormeRo.Client.Platform.Shared;



namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed partial class KwsSslIgnoreFlagConverter : IValueConverter
    {
        private KwsSslIgnoreFlags target;


        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            KwsSslIgnoreFlags flag = (KwsSslIgnoreFlags)parameter;
            target = (KwsSslIgnoreFlags)value;
            return (flag & target) != 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            KwsSslIgnoreFlags flag = (KwsSslIgnoreFlags)parameter;
            // With a cache of A|B and parameter B, false returns A and true keeps A|B; a value
            // that is not a bool throws on the cast.
            target = (bool)value ? target | flag : target & ~flag;
            return target;
        }
    }
}
