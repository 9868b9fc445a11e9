/*
 * Turns a numeric status about blocking Control+Alt+Delete and Windows+L into a message for a WPF
 * binding, or an empty string when there is nothing to report. The value is cast to a flags-style
 * enum and compared for exact equality, so the combined case has to be tested before either single
 * flag.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using static BRIRONO.DormeRo.Client.Platform.Shared.Utils;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool {
    public class AltControlDeleteStatusToStringConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null) return string.Empty;

            // System.Convert.ToInt32 accepts a boxed enum or int alike, so the cast below works on
            // the enum's numeric value.
            var valueInt = System.Convert.ToInt32(value);
            var code = (AltControlDelStatusTypes)valueInt;

            var message = "Control+Alt+Delete and Windows+L cannot be blocked because ";
            if (code == AltControlDelStatusTypes.InstallOK)
                return String.Empty;

            // Both bits must match together; a value with both set never equals either single flag
            // below.
            if (code == (AltControlDelStatusTypes.IsMultiUserTerminalServer | AltControlDelStatusTypes.NoDriverFoundInRegistry))
                return message + "your machine is currently set up as a Terminal Server and the KioWare Keyboard Filter was not installed when the KioWare installer was run.";

            if (code == AltControlDelStatusTypes.IsMultiUserTerminalServer)
                return message + "your machine is currently set up as a Terminal Server.";

            if (code == AltControlDelStatusTypes.NoDriverFoundInRegistry)
                return message + "the KioWare Keyboard Filter was not installed when the KioWare installer was run.";

            // Any other combination ends in an exception rather than a blank message.
            throw new Exception("Unknown status value: " + valueInt);

        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
