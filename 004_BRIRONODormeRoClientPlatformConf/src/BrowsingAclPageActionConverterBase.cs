/*
 * Maps an allow-or-block ACL action to one of two configurable values of any type for WPF
 * bindings, and back again; subclasses only choose the pair.
 */
using System;
using System.Windows.Data;

using static BRIRONO.DormeRo.Client.Platform.Shared.KioBrowsingACLBase;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool {
    public abstract partial class BrowsingAclPageActionConverterBase<T> : IValueConverter {
        public T True { get; set; }
        public T False { get; set; }

        public BrowsingAclPageActionConverterBase(T trueValue, T falseValue) {
            True = trueValue;
            False = falseValue;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Any value that is not exactly an AclActions is shown as the allowed state.
            if (value.GetType() != typeof(AclActions)) return True;
            var status = (AclActions)value;
            return status == AclActions.Allow ? True : False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Anything not equal to True converts back to Block.
            return Equals(value, True) ? AclActions.Allow : AclActions.Block;
        }
    }
}
