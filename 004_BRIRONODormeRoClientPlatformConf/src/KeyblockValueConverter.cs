/*
 * Ties a group of KeyBlock bits to a boolean. Convert reports whether the parameter's bits overlap
 * the bound value and caches that value, and ConvertBack rebuilds a KeyBlock from the cache
 * through its ulong form.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard;
using System.Windows;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class KeyblockValueConverter : IValueConverter
    {
        private KeyBlock target;

        public KeyblockValueConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            KeyBlock KeyBlock = (KeyBlock)parameter;
            target = (KeyBlock)value;
            return (KeyBlock & target) != 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ulong resultFlags = target.ToBase();
            // XOR toggles the parameter's bits whatever the incoming value is: a cache of 0b0110
            // with parameter 0b0010 gives 0b0100.
            resultFlags ^= ((KeyBlock)parameter).ToBase();
            target = new KeyBlock(resultFlags);
            return target;
        }
    }

}
