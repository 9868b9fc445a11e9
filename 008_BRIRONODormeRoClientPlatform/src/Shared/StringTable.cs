using System.Collections.Generic;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// The user-interface strings that the client shows by default.
    /// </summary>
    internal static class StringTable
    {
        public enum Strings
        {
            Abort,
            Accept,
            Cancel,
            Capture,
            Choose,
            Continue,
            DriveBrowserDesc,
            DriveBrowserDescDirMode,
            DriveBrowserTitle,
            DriveBrowserTitleDirMode,
            EnterUserPassForHost,
            Ignore,
            InitializingDevice,
            LeaveUnsavedChanges,
            LogOff,
            MaxSessionPrintCount,
            MediaCapture,
            ModifyTime,
            Name,
            No,
            OK,
            Password,
            Retry,
            Size,
            UserName,
            Yes,
        }

        private static readonly Dictionary<Strings, string> Texts = new Dictionary<Strings, string>
        {
            { Strings.Abort, "Abort" },
            { Strings.Accept, "Accept" },
            { Strings.Cancel, "Cancel" },
            { Strings.Capture, "Capture" },
            { Strings.Choose, "Choose" },
            { Strings.Continue, "Continue" },
            { Strings.DriveBrowserDesc, "Choose a file from the drive below." },
            { Strings.DriveBrowserDescDirMode, "Choose a folder from the drive below." },
            { Strings.DriveBrowserTitle, "Choose a File" },
            { Strings.DriveBrowserTitleDirMode, "Choose a Folder" },
            { Strings.EnterUserPassForHost, "Enter the user name and password for {0}." },
            { Strings.Ignore, "Ignore" },
            { Strings.InitializingDevice, "Initializing device..." },
            { Strings.LeaveUnsavedChanges, "Leave this page? Changes you made may not be saved." },
            { Strings.LogOff, "Log Off" },
            { Strings.MaxSessionPrintCount, "The maximum number of pages that can be printed in this session has been reached." },
            { Strings.MediaCapture, "Media Capture" },
            { Strings.ModifyTime, "Modified" },
            { Strings.Name, "Name" },
            { Strings.No, "No" },
            { Strings.OK, "OK" },
            { Strings.Password, "Password" },
            { Strings.Retry, "Retry" },
            { Strings.Size, "Size" },
            { Strings.UserName, "User Name" },
            { Strings.Yes, "Yes" },
        };

        public static string Get(Strings id)
        {
            return Texts[id];
        }
    }
}
