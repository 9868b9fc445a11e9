using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>Windows flag types used with OS_Win.</summary>
    internal static class OS_WinTypes
    {
        /// <summary>Message queue states for MsgWaitForMultipleObjects.</summary>
        [Flags]
        public enum QueueStatusFlags : uint
        {
            QS_KEY = 0x0001,
            QS_MOUSEMOVE = 0x0002,
            QS_MOUSEBUTTON = 0x0004,
            QS_POSTMESSAGE = 0x0008,
            QS_TIMER = 0x0010,
            QS_PAINT = 0x0020,
            QS_SENDMESSAGE = 0x0040,
            QS_HOTKEY = 0x0080,
            QS_ALLPOSTMESSAGE = 0x0100,
            QS_RAWINPUT = 0x0400,
            /// <summary>Every kind of message but raw input.</summary>
            ALLEVENTS = 0x04BF,
            /// <summary>Every kind of message.</summary>
            MASK = 0x04FF,
        }
    }
}
