/*
 * Snapshots the StickyKeys, ToggleKeys, FilterKeys, MouseKeys and HighContrast settings through
 * SystemParametersInfo the first time the class is touched. Callers can then switch off the
 * keyboard shortcuts that would turn those features on, and later put the snapshot back.
 * DisableAccessibilityShortcutKeys edits copies of the snapshot, so
 * RestoreAccessibilityShortcutKeys writes the startup values no matter how often Disable ran. A
 * feature that was already on at startup keeps its shortcut untouched. Every call passes 0 as the
 * last argument, so no change is written to the user profile or broadcast.
 */
using System;
using System.Runtime.InteropServices;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    static internal class AccessibilityKeysHelper
    {
        const uint SPI_GETFILTERKEYS = 0x32;
        const uint SPI_SETFILTERKEYS = 0x33;
        const uint SPI_GETTOGGLEKEYS = 0x34;
        const uint SPI_SETTOGGLEKEYS = 0x35;
        const uint SPI_GETMOUSEKEYS = 0x36;
        const uint SPI_SETMOUSEKEYS = 0x37;
        const uint SPI_GETSTICKYKEYS = 0x3A;
        const uint SPI_SETSTICKYKEYS = 0x3B;
        const uint SPI_GETHIGHCONTRAST = 0x42;
        const uint SPI_SETHIGHCONTRAST = 0x43;

        #region Key Structures
        /// <summary>
        /// Shared layout for StickyKeys and ToggleKeys, since both carry only a size and a flag
        /// word.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SKEY
        {
            /// <summary>
            /// Must hold the struct size before any get or set call; the static constructor fills
            /// it in for the snapshots.
            /// </summary>
            public uint cbSize;

            public uint dwFlags;
        }

        /// <summary>
        /// Bit 0 of each feature's dwFlags reports whether that feature is currently on.
        /// </summary>
        const uint SKF_STICKYKEYSON = 0x1;
        const uint TKF_TOGGLEKEYSON = 0x1;
        const uint FKF_FILTERKEYSON = 0x1;
        const uint MKF_MOUSEKEYSON = 0x1;
        const uint HCF_HIGHCONTRASTON = 0x1;

        /// <summary>
        /// Marshalled byte sizes, computed once and used both as cbSize and as the uiParam
        /// argument.
        /// </summary>
        static readonly uint SKEYSize;
        static readonly uint FKEYSize;
        static readonly uint MKEYSize;
        static readonly uint HCSize;
        #endregion

        #region Flags
        /// <summary>
        /// HOTKEYACTIVE enables the shortcut that turns a feature on, and CONFIRMHOTKEY makes that
        /// shortcut ask first; Disable clears both.
        /// </summary>
        const uint SKF_CONFIRMHOTKEY = 0x8;
        const uint SKF_HOTKEYACTIVE = 0x4;
        const uint TKF_CONFIRMHOTKEY = 0x8;
        const uint TKF_HOTKEYACTIVE = 0x4;
        const uint FKF_CONFIRMHOTKEY = 0x8;
        const uint FKF_HOTKEYACTIVE = 0x4;
        const uint MKF_CONFIRMHOTKEY = 0x8;
        const uint MKF_HOTKEYACTIVE = 0x4;
        const uint HCF_CONFIRMHOTKEY = 0x8;
        const uint HCF_HOTKEYACTIVE = 0x4;
        #endregion

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct FILTERKEY
        {
            public uint cbSize;

            public uint dwFlags;

            public uint iWaitMSec;

            public uint iDelayMSec;

            public uint iRepeatMSec;

            public uint iBounceMSec;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct HIGHCONTRAST
        {
            public uint cbSize;

            public uint dwFlags;

            public string lpszDefaultScheme;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MOUSEKEYS
        {
            public uint cbSize;

            public uint dwFlags;

            public uint iMaxSpeed;

            public uint iTimeToMaxSpeed;

            public uint iCtrlSpeed;

            public uint dwReserved1;

            public uint dwReserved2;
        }

        /// <summary>
        /// There are four overloads of the same entry point, one per struct type, so each call
        /// marshals the correct layout by ref.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(uint action, uint param, ref SKEY vparam, uint init);
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(uint action, uint param, ref FILTERKEY vparam, uint init);
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(uint action, uint param, ref MOUSEKEYS vparam, uint init);
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", CharSet = CharSet.Auto)]
        static extern bool SystemParametersInfo(uint action, uint param, ref HIGHCONTRAST vparam, uint init);

        /// <summary>
        /// Startup values read by the static constructor and never assigned afterwards; Disable
        /// works on copies of them.
        /// </summary>
        static SKEY StartupStickyKeys;
        static SKEY StartupToggleKeys;
        static FILTERKEY StartupFilterKeys;
        static MOUSEKEYS StartupMouseKeys;
        static HIGHCONTRAST StartupHighContrast;

        static AccessibilityKeysHelper()
        {
            // Sizes are computed first because each snapshot's cbSize must be set before the
            // matching SPI_GET call fills it.
            SKEYSize = (uint)Marshal.SizeOf(typeof(SKEY));
            FKEYSize = (uint)Marshal.SizeOf(typeof(FILTERKEY));
            MKEYSize = (uint)Marshal.SizeOf(typeof(MOUSEKEYS));
            HCSize = (uint)Marshal.SizeOf(typeof(HIGHCONTRAST));

            StartupStickyKeys.cbSize = SKEYSize;
            StartupToggleKeys.cbSize = SKEYSize;
            StartupFilterKeys.cbSize = FKEYSize;
            StartupMouseKeys.cbSize = MKEYSize;
            StartupHighContrast.cbSize = HCSize;

            SystemParametersInfo(SPI_GETSTICKYKEYS, SKEYSize, ref StartupStickyKeys, 0);
            SystemParametersInfo(SPI_GETTOGGLEKEYS, SKEYSize, ref StartupToggleKeys, 0);
            SystemParametersInfo(SPI_GETFILTERKEYS, FKEYSize, ref StartupFilterKeys, 0);
            SystemParametersInfo(SPI_GETMOUSEKEYS, MKEYSize, ref StartupMouseKeys, 0);
            SystemParametersInfo(SPI_GETHIGHCONTRAST, HCSize, ref StartupHighContrast, 0);
        }

        /// <summary>
        /// Writes all five snapshots back, which undoes Disable and also reverts any change made to
        /// these settings since startup.
        /// </summary>
        public static void RestoreAccessibilityShortcutKeys()
        {
            SystemParametersInfo(SPI_SETSTICKYKEYS, SKEYSize, ref StartupStickyKeys, 0);
            SystemParametersInfo(SPI_SETTOGGLEKEYS, SKEYSize, ref StartupToggleKeys, 0);
            SystemParametersInfo(SPI_SETFILTERKEYS, FKEYSize, ref StartupFilterKeys, 0);
            SystemParametersInfo(SPI_SETMOUSEKEYS, MKEYSize, ref StartupMouseKeys, 0);
            SystemParametersInfo(SPI_SETHIGHCONTRAST, HCSize, ref StartupHighContrast, 0);
        }

        public static void DisableAccessibilityShortcutKeys()
        {
            // StickyKeys
            {
                // This is a struct copy, so clearing bits here leaves the snapshot intact for
                // Restore.
                SKEY key = StartupStickyKeys;
                // Skipped when StickyKeys was on at startup, so the shortcut of a feature that is
                // already active stays as the user set it.
                if ((key.dwFlags & SKF_STICKYKEYSON) == 0)
                { // Disable the hotkey and the confirmation
                    // For example, dwFlags 0x0C (hotkey active plus confirm) becomes 0x08 and then
                    // 0x00; all other bits are kept.
                    key.dwFlags &= ~SKF_HOTKEYACTIVE;
                    key.dwFlags &= ~SKF_CONFIRMHOTKEY;
                    SystemParametersInfo(SPI_SETSTICKYKEYS, SKEYSize, ref key, 0);
                }
            }
            // Toggle Keys
            {
                // Reuses the SKEY layout and size, because ToggleKeys has the same size-plus-flags
                // structure.
                SKEY key = StartupToggleKeys;
                if ((key.dwFlags & TKF_TOGGLEKEYSON) == 0)
                { // Disable the hotkey and the confirmation
                    key.dwFlags &= ~TKF_HOTKEYACTIVE;
                    key.dwFlags &= ~TKF_CONFIRMHOTKEY;
                    SystemParametersInfo(SPI_SETTOGGLEKEYS, SKEYSize, ref key, 0);
                }
            }
            // Filter Keys
            {
                // Follows the same pattern with the FilterKeys flags; the timing fields go back
                // exactly as they were read.
                FILTERKEY key = StartupFilterKeys;
                if ((key.dwFlags & FKF_FILTERKEYSON) == 0)
                { // Disable the hotkey and the confirmation
                    key.dwFlags &= ~FKF_HOTKEYACTIVE;
                    key.dwFlags &= ~FKF_CONFIRMHOTKEY;
                    SystemParametersInfo(SPI_SETFILTERKEYS, FKEYSize, ref key, 0);
                }
            }
            // Mouse Keys
            {
                // The speed fields and reserved words go back exactly as they were read.
                MOUSEKEYS key = StartupMouseKeys;
                if ((key.dwFlags & MKF_MOUSEKEYSON) == 0)
                { // Disable the hotkey and the confirmation
                    key.dwFlags &= ~MKF_HOTKEYACTIVE;
                    key.dwFlags &= ~MKF_CONFIRMHOTKEY;
                    SystemParametersInfo(SPI_SETMOUSEKEYS, MKEYSize, ref key, 0);
                }
            }
            // High Contrast
            {
                // The scheme name read at startup is passed back together with the edited flags.
                HIGHCONTRAST key = StartupHighContrast;
                if ((key.dwFlags & HCF_HIGHCONTRASTON) == 0)
                { // Disable the hotkey and the confirmation
                    key.dwFlags &= ~HCF_HOTKEYACTIVE;
                    key.dwFlags &= ~HCF_CONFIRMHOTKEY;
                    SystemParametersInfo(SPI_SETHIGHCONTRAST, HCSize, ref key, 0);
                }
            }
        }
    }
}
