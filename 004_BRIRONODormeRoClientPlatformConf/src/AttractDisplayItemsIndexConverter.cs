/*
 * Builds the label for an attract display from its position in the KWObservableCollection behind
 * the CollectionViewSource given as the binding parameter. It returns an empty string when either
 * is missing, and the conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public class AttractDisplayItemsIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var list = parameter as CollectionViewSource;
            if (list == null)
            {
                return string.Empty;
            }
            var list2 = list.Source as KWObservableCollection<AttractDisplay>;
            if (list2 == null)
            {
                return string.Empty;
            }
            var item = value as AttractDisplay;
            // The zero-based index is offset by two, so index 0 reads "Display #2" and index 1
            // reads "Display #3".
            return string.Format("Display #{0}", list2.IndexOf(item) + 2);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
