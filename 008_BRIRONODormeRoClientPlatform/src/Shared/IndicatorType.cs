/*
 * Two indicator enums whose members carry DescriptionAttribute display text that differs from the
 * member name; ToString returns the name, so the text must be read by reflection.
 */
using System.ComponentModel;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    enum IndicatorType
    {
        [Description("Loading")]
        Loading,
        [Description("Caps Lock")]
        CapsLock,
        [Description("Num Lock")]
        NumLock,
        [Description("Scroll Lock")]
        ScrollLock,
        /// <summary>
        /// Values are implicit and sequential from zero, so BINARY is 4 and inserting a member
        /// shifts every later value.
        /// </summary>
        [Description("Two States")]
        BINARY,
        [Description("Three States")]
        TRIPLE,
        [Description("Four States")]
        QUAD,
        [Description("Popups")]
        POPUP
    }


    /// <summary>
    /// Shares member names with IndicatorType but not numbers: CapsLock is 2 here and 1 there, so
    /// casting between the enums does not map by name.
    /// </summary>
    enum MultiStateIndicatorType
    {
        [Description("Busy Indicator")]
        BusyIndicator,
        [Description("Refresh/Stop")]
        RefreshStop,
        [Description("Caps Lock State")]
        CapsLock,
        [Description("Num Lock State")]
        NumLock,
        [Description("Scroll Lock State")]
        ScrollLock,
        [Description("Network State")]
        KWNetworkState,
        [Description("Browser Back/Forward")]
        KWBrowser,
        [Description("Popups")]
        Popup

    }
}
