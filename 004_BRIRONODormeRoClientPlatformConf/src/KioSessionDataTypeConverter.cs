/*
 * Ties a set of KioSessionDataType bits to a boolean. Convert tests whether the parameter's bits
 * overlap the bound value and caches that value in target, and ConvertBack builds a new
 * KioSessionDataType from that cache through its uint form, so it relies on an earlier Convert on
 * the same instance.
 */
using System;
using Newtonsoft.Json;
using System.Windows.Data;
using System.Windows;
using System.Globalization;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.UserSession;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class KioSessionDataTypeConverter : IValueConverter
    {
        private KioSessionDataType target;

        public KioSessionDataTypeConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            KioSessionDataType KioSessionDataType = (KioSessionDataType)parameter;
            target = (KioSessionDataType)value;
            return (KioSessionDataType & target) != 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            uint resultFlags = target.ToBase();
            // XOR flips the parameter's bits regardless of the incoming bool: a cache of 0b101
            // with parameter 0b001 gives 0b100.
            resultFlags ^= ((KioSessionDataType)parameter).ToBase();
            target = new KioSessionDataType(resultFlags);
            return target;
        }
    }
}
