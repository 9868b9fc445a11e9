using System.Runtime.InteropServices;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Facts about the running Windows version, read through GetVersionEx.
    /// </summary>
    internal static class OSVersionInfo
    {
        public enum TerminalServicesModes
        {
            /// <summary>Terminal services are not installed.</summary>
            None,
            /// <summary>Remote administration: one remote session at a time.</summary>
            RemoteAdmin,
            /// <summary>Application server: many users run programs in their own sessions.</summary>
            RemoteApp,
        }

        private const ushort VER_SUITE_TERMINAL = 0x0010;
        private const ushort VER_SUITE_SINGLEUSERTS = 0x0100;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX info);

        public static TerminalServicesModes TerminalServicesMode
        {
            get
            {
                var info = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX)) };
                if (!GetVersionEx(ref info) || (info.wSuiteMask & VER_SUITE_TERMINAL) == 0)
                    return TerminalServicesModes.None;
                return (info.wSuiteMask & VER_SUITE_SINGLEUSERTS) != 0 ? TerminalServicesModes.RemoteAdmin : TerminalServicesModes.RemoteApp;
            }
        }
    }
}
