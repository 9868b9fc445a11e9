/*
 * ToolbarAction lists toolbar actions, and each member carries a Description and usually a default
 * image file name. ToolbarControlTypes lists the kinds of toolbar control. Its Indicator and
 * Button entries use EnumChildrenAttribute to name the enum that holds their sub-kinds:
 * MultiStateIndicatorType for indicators and ToolbarAction for buttons. Most numbers in
 * ToolbarAction are implicit, so the trailing comments only echo the counted values. Inserting or
 * moving a member shifts every later value.
 */
using System;


namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal enum ToolbarAction
    {
        /// <summary>
        /// Forward is the first implicit member and so equals 0, which means a default
        /// ToolbarAction is Forward, not None.
        /// </summary>
        [DefaultToolbarImage("forward.png")]
        [System.ComponentModel.Description("Browse Forward")]
        Forward,
        [DefaultToolbarImage("back.png"), System.ComponentModel.Description("Browse Back")]
        Back, // 1
        [DefaultToolbarImage("home.png"), System.ComponentModel.Description("Home")]
        Home,//2
        [DefaultToolbarImage("logoff.png"), System.ComponentModel.Description("Log Off")]
        Logoff, // 3
        [DefaultToolbarImage("refresh.png"), System.ComponentModel.Description("Refresh")]
        Refresh, // 4
        [DefaultToolbarImage("stop.png"), System.ComponentModel.Description("Stop")]
        Stop, // 5
        [DefaultToolbarImage("print.png"), System.ComponentModel.Description("Print")]
        Print, // 6
        [DefaultToolbarImage("scrollup.png"), System.ComponentModel.Description("Scroll Up")]
        Scroll_up, // 7
        [DefaultToolbarImage("scrolldown.png"), System.ComponentModel.Description("Scroll Down")]
        Scroll_down, // 8
        [DefaultToolbarImage("scrollleft.png"), System.ComponentModel.Description("Scroll Left")]
        Scroll_left, // 9
        [DefaultToolbarImage("scrollright.png"), System.ComponentModel.Description("Scroll Right")]
        Scroll_right, // 10 
        [DefaultToolbarImage("exit.png"), System.ComponentModel.Description("Exit")]
        Exit, // 11
        /// <summary>
        /// Assigning 13 here leaves 12 unused, and the members after it continue from 14.
        /// </summary>
        [DefaultToolbarImage("volumeup.png"), System.ComponentModel.Description("Volume Up")]
        Volume_up = 13, // 13
        [DefaultToolbarImage("volumedown.png"), System.ComponentModel.Description("Volume Down")]
        Volume_down, // 14
        [DefaultToolbarImage("zoomin.png"), System.ComponentModel.Description("Zoom In")]
        Zoom_in, // 15
        [DefaultToolbarImage("zoomout.png"), System.ComponentModel.Description("Zoom Out")]
        Zoom_out, // 16
        [DefaultToolbarImage("keyboard.png"), System.ComponentModel.Description("Keyboard")]
        Keyboard, // 17
        /// <summary>
        /// None is 18, so code testing for "no action" must compare against this member rather than
        /// against 0.
        /// </summary>
        [DefaultToolbarImage("none.png"), System.ComponentModel.Description("None")]
        None, // 18 - no operation. 
        /// <summary>
        /// CustomLink and ToolbarJS share the image customlink.png, and both take their content
        /// from a separate extension table.
        /// </summary>
        [DefaultToolbarImage("customlink.png"), System.ComponentModel.Description("Custom Link")]
        CustomLink, // 19 - custom operation (url provided in separate extension table)
        [DefaultToolbarImage("customlink.png"), System.ComponentModel.Description("Toolbar Javascript")]
        ToolbarJS, // 20 - toolbar script content (content provided in separate extension table)
        /// <summary>
        /// The six lock members are marked Indicator=true and come in adjacent pairs: each enable
        /// member has an odd value and its disable partner the next even one (21/22, 23/24, 25/26).
        /// </summary>
        [DefaultToolbarImage("capslockoff.png"), ToolbarActionControl(Indicator=true), System.ComponentModel.Description("Caps Lock On")]
        EnableCapsLock, // 21 - enable the caps lock key
        [DefaultToolbarImage("capslockon.png"), ToolbarActionControl(Indicator=true), System.ComponentModel.Description("Caps Lock Off")]
        DisableCapsLock, // 22 - disable the caps lock key
        [DefaultToolbarImage("numlockoff.png"), ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Num Lock On")]
        EnableNumLock, // 23 - enable the number lock key
        [DefaultToolbarImage("numlockon.png"), ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Num Lock Off")]
        DisableNumLock, // 24 - disable the number lock key
        [DefaultToolbarImage("scrolllockoff.png"), ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Scroll Lock On")]
        EnableScrollLock, // 25 - enable the scroll lock key
        [DefaultToolbarImage("scrolllockon.png"), ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Scroll Lock Off")]
        DisableScrollLock, // 26  disable the scroll lock key
        /// <summary>
        /// The last four members have no DefaultToolbarImage, and their implicit values run from 27
        /// to 30.
        /// </summary>
        [ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Network On")]
        NetworkOn,
        [ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Network Off")]
        NetworkOff,
        [ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Close Popup")]
        ClosePopup,
        [ToolbarActionControl(Indicator = true), System.ComponentModel.Description("Close All Popups")]
        CloseAllPopups
    }

    /// <summary>
    /// Only Indicator is set explicitly to 0, so the later members take the values 1 to 5 in order.
    /// </summary>
    internal enum ToolbarControlTypes
    {
        /// <summary>
        /// EnumChildrenAttribute links this entry to MultiStateIndicatorType.
        /// </summary>
        [Utils.EnumChildrenAttribute(typeof(MultiStateIndicatorType)), System.ComponentModel.Description("Multistate Indicator")]
        Indicator = 0,
        [System.ComponentModel.Description("Address Bar")]
        AddressBar,
        /// <summary>
        /// Buttons take their sub-kinds from ToolbarAction.
        /// </summary>
        [Utils.EnumChildrenAttribute(typeof(ToolbarAction)), System.ComponentModel.Description("Action Button")]
        Button,
        [System.ComponentModel.Description("Picture")]
        Picture,
        [System.ComponentModel.Description("Text")]
        Text,
        [System.ComponentModel.Description("Battery State")]
        BatteryState

    }
}
