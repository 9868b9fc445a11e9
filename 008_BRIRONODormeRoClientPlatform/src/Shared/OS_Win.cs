using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// The Windows API calls of the platform, and the small helpers built on them.
    /// </summary>
    internal static class OS_Win
    {
        #region Input

        public const uint INPUT_MOUSE = 0;
        public const uint INPUT_KEYBOARD = 1;
        public const uint KEYEVENTF_KEYUP = 0x0002;
        public const uint MOUSEEVENTF_MOVE = 0x0001;
        public const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
        public const short VK_LSHIFT = 0xA0;
        public const short VK_LCONTROL = 0xA2;
        public const short VK_LMENU = 0xA4;

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            public short wVk;
            public short wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public uint mouseData;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct INPUTUNION
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT
        {
            public uint type;
            public INPUTUNION U;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(int nInputs, INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern ushort VkKeyScan(char ch);

        [DllImport("user32.dll")]
        public static extern IntPtr GetFocus();

        #endregion

        #region Monitors

        public const uint MONITOR_DEFAULTTONEAREST = 2;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int l;
            public int t;
            public int r;
            public int b;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        #endregion

        #region System figures

        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IO_COUNTERS
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [DllImport("kernel32.dll", EntryPoint = "GetSystemTimes")]
        private static extern bool GetSystemTimesNative(out long idleTime, out long kernelTime, out long userTime);

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
        private static extern bool GlobalMemoryStatusExNative(ref MEMORYSTATUSEX status);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessIoCounters")]
        private static extern bool GetProcessIoCountersNative(IntPtr hProcess, out IO_COUNTERS counters);

        [DllImport("kernel32.dll", EntryPoint = "GetSystemRegistryQuota")]
        private static extern bool GetSystemRegistryQuotaNative(out uint quotaAllowed, out uint quotaUsed);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeName, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemName, int fileSystemNameSize);

        [DllImport("user32.dll")]
        private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);

        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int flags, int reserved);

        /// <summary>Processor time since boot, over all processors.</summary>
        public static void GetSystemTimes(out TimeSpan idle, out TimeSpan kernel, out TimeSpan user)
        {
            long i, k, u;
            GetSystemTimesNative(out i, out k, out u);
            idle = TimeSpan.FromTicks(i);
            kernel = TimeSpan.FromTicks(k);
            user = TimeSpan.FromTicks(u);
        }

        public static MEMORYSTATUSEX GlobalMemoryStatus()
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            GlobalMemoryStatusExNative(ref status);
            return status;
        }

        public static IO_COUNTERS GetProcessIoCounters(Process process)
        {
            IO_COUNTERS counters;
            GetProcessIoCountersNative(process.Handle, out counters);
            return counters;
        }

        public static void GetSystemRegistryQuota(out long allowed, out long used)
        {
            uint a, u;
            GetSystemRegistryQuotaNative(out a, out u);
            allowed = a;
            used = u;
        }

        public static uint GetVolumeSerialNumber(char drive)
        {
            uint serial, maxLength, flags;
            GetVolumeInformation(drive + @":\", null, 0, out serial, out maxLength, out flags, null, 0);
            return serial;
        }

        public static int GetGDIObjectCount(Process process)
        {
            return GetGuiResources(process.Handle, 0);
        }

        public static int GetUserObjectCount(Process process)
        {
            return GetGuiResources(process.Handle, 1);
        }

        /// <summary>1 when the machine has an internet connection, else 0.</summary>
        public static int GetHeartbeatInternetConnValue()
        {
            int flags;
            return InternetGetConnectedState(out flags, 0) ? 1 : 0;
        }

        #endregion

        #region Sessions

        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        private const int WTS_CURRENT_SESSION = -1;
        private const int WTSClientName = 10;

        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(int processId, out int sessionId);

        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public static int GetCurrentSessionId()
        {
            int sessionId;
            ProcessIdToSessionId(Process.GetCurrentProcess().Id, out sessionId);
            return sessionId;
        }

        public static bool GetIsCurrentSessionConsoleSession()
        {
            return WTSGetActiveConsoleSessionId() == GetCurrentSessionId();
        }

        /// <summary>The name of the remote client of this session, or null.</summary>
        public static string GetSessionClientName()
        {
            IntPtr buffer;
            int length;
            if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, WTS_CURRENT_SESSION, WTSClientName, out buffer, out length))
                return null;
            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// The enabled local accounts as "machine\user", with or without the user running this
        /// process.
        /// </summary>
        public static KWObservableCollection<string> GetWindowsUserList(bool includeCurrentUser)
        {
            var users = new KWObservableCollection<string>();
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Domain, Name FROM Win32_UserAccount WHERE LocalAccount = True AND Disabled = False"))
            {
                foreach (var account in searcher.Get())
                {
                    string name = account["Domain"] + "\\" + account["Name"];
                    if (includeCurrentUser || string.Compare(name, Environment.UserDomainName + "\\" + Environment.UserName, true) != 0)
                        users.Add(name);
                }
            }
            return users;
        }

        #endregion

        #region Processes

        private const uint TH32CS_SNAPPROCESS = 0x00000002;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public int th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public int th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32First(IntPtr snapshot, ref PROCESSENTRY32 entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32Next(IntPtr snapshot, ref PROCESSENTRY32 entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>Process id to parent process id, for every process running.</summary>
        private static Dictionary<int, int> GetParentIds()
        {
            var parents = new Dictionary<int, int>();
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            try
            {
                var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                for (bool more = Process32First(snapshot, ref entry); more; more = Process32Next(snapshot, ref entry))
                    parents[entry.th32ProcessID] = entry.th32ParentProcessID;
            }
            finally
            {
                CloseHandle(snapshot);
            }
            return parents;
        }

        /// <summary>Adds the process and, among the candidates, its children and their children.</summary>
        public static void GetProcAndChildren(Process[] candidates, Process parent, List<Process> result)
        {
            var parents = GetParentIds();
            var pending = new Queue<Process>();
            pending.Enqueue(parent);
            while (pending.Count > 0)
            {
                Process proc = pending.Dequeue();
                result.Add(proc);
                foreach (Process candidate in candidates)
                {
                    int parentId;
                    if (candidate.Id != proc.Id && parents.TryGetValue(candidate.Id, out parentId) && parentId == proc.Id && !result.Contains(candidate))
                        pending.Enqueue(candidate);
                }
            }
        }

        #endregion
        #region Process creation and termination

        public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint PROCESS_TERMINATE = 0x0001;

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
        private static extern bool WTSQueryUserTokenNative(int sessionId, out IntPtr token);

        [DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)]
        private static extern bool CreateEnvironmentBlockNative(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessTokenNative(IntPtr process, uint desiredAccess, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, int exitCode);

        /// <summary>The primary token of the user logged on to the session.</summary>
        public static IntPtr WTSQueryUserToken(int sessionId)
        {
            IntPtr token;
            if (!WTSQueryUserTokenNative(sessionId, out token))
                throw new Win32Exception();
            return token;
        }

        /// <summary>The environment of the token's user, for CreateProcessAsUser.</summary>
        public static IntPtr CreateEnvironmentBlock(IntPtr token, bool inherit)
        {
            IntPtr environment;
            if (!CreateEnvironmentBlockNative(out environment, token, inherit))
                throw new Win32Exception();
            return environment;
        }

        public static IntPtr OpenProcessToken(Process process, TokenAccessLevels access)
        {
            IntPtr token;
            if (!OpenProcessTokenNative(process.Handle, (uint)access, out token))
                throw new Win32Exception();
            return token;
        }

        /// <summary>Ends the process and every process started from it, children first.</summary>
        public static void TerminateProcessTree(Process process, int exitCode)
        {
            var tree = new List<Process>();
            GetProcAndChildren(Process.GetProcesses(), process, tree);
            for (int i = tree.Count - 1; i >= 0; i--)
            {
                IntPtr handle = OpenProcess(PROCESS_TERMINATE, false, tree[i].Id);
                if (handle == IntPtr.Zero)
                    continue;
                TerminateProcess(handle, exitCode);
                CloseHandle(handle);
            }
        }

        #endregion

        #region Windows

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, int timeout, out IntPtr result);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        #endregion
        #region Client: windows, messages, power and the session

        public const uint WM_PAINT = 0x000F;
        public const uint WM_CLOSE = 0x0010;
        public const uint WM_ERASEBKGND = 0x0014;
        public const uint WM_SYSCOMMAND = 0x0112;
        public const uint WM_LBUTTONDOWN = 0x0201;
        public const int SC_MONITORPOWER = 0xF170;
        public const int MONITOR_ON = -1;
        public const int MONITOR_OFF = 2;
        public const int GWLP_WNDPROC = -4;
        public const uint SPIF_SENDCHANGE = 0x0002;
        public const uint SEM_FAILCRITICALERRORS = 0x0001;
        public const uint SEM_NOGPFAULTERRORBOX = 0x0002;
        public const uint SEM_NOOPENFILEERRORBOX = 0x8000;

        public enum SystemParametersInfoConstants : uint
        {
            SPI_GETSCREENSAVEACTIVE = 0x0010,
            SPI_SETSCREENSAVEACTIVE = 0x0011,
        }

        [Flags]
        public enum ExecutionState : uint
        {
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            AwayModeRequired = 0x00000040,
            Continuous = 0x80000000,
        }

        public delegate IntPtr WndProcDelegate(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        public delegate bool EnumWindowsDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern uint SetErrorMode(uint mode);

        [DllImport("kernel32.dll")]
        public static extern bool FreeConsole();

        [DllImport("kernel32.dll")]
        public static extern ExecutionState SetThreadExecutionState(ExecutionState flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetProp(IntPtr hWnd, string name, IntPtr data);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsDelegate callback, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        public static extern bool GetUpdateRect(IntPtr hWnd, ref RECT rect, bool erase);

        [DllImport("user32.dll")]
        public static extern bool ValidateRect(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll")]
        public static extern bool InvalidateRect(IntPtr hWnd, ref RECT rect, bool erase);

        [DllImport("user32.dll")]
        public static extern bool UpdateWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr CallWindowProc(IntPtr prevWndProc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern IntPtr SetWindowLong32(IntPtr hWnd, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int index);

        /// <summary>SetWindowLongPtr on 64-bit Windows, SetWindowLong on 32-bit.</summary>
        public static IntPtr SetWindowLong(IntPtr hWnd, int index, IntPtr value)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : SetWindowLong32(hWnd, index, value);
        }

        public static IntPtr GetWindowLong(IntPtr hWnd, int index)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLong32(hWnd, index);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextNative(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameNative(IntPtr hWnd, StringBuilder name, int maxCount);

        /// <summary>The window's title, at most maxLength characters.</summary>
        public static string GetWindowText(IntPtr hWnd, int maxLength)
        {
            var text = new StringBuilder(maxLength + 1);
            GetWindowTextNative(hWnd, text, text.Capacity);
            return text.ToString();
        }

        public static string GetClassName(IntPtr hWnd, int maxLength)
        {
            var name = new StringBuilder(maxLength + 1);
            GetClassNameNative(hWnd, name, name.Capacity);
            return name.ToString();
        }

        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(SystemParametersInfoConstants action, uint param, ref bool value, uint winIni);

        [DllImport("user32.dll")]
        public static extern bool SystemParametersInfo(SystemParametersInfoConstants action, uint param, IntPtr value, uint winIni);

        [DllImport("user32.dll")]
        public static extern uint MsgWaitForMultipleObjects(uint count, IntPtr[] handles, bool waitAll, int milliseconds, uint wakeMask);

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        /// <summary>The tick count of the last keyboard or mouse input in the session.</summary>
        public static uint GetLastInputTimeVal()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            GetLastInputInfo(ref info);
            return info.dwTime;
        }

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int virtualKey);

        /// <summary>The modifier keys held down now.</summary>
        public static UserInput.Keyboard.KeyMod GetKeyMod()
        {
            var mods = UserInput.Keyboard.KeyMod.None;
            if (GetKeyState(0xA2) < 0) mods |= UserInput.Keyboard.KeyMod.CtrlL;
            if (GetKeyState(0xA3) < 0) mods |= UserInput.Keyboard.KeyMod.CtrlR;
            if (GetKeyState(0xA4) < 0) mods |= UserInput.Keyboard.KeyMod.AltL;
            if (GetKeyState(0xA5) < 0) mods |= UserInput.Keyboard.KeyMod.AltR;
            if (GetKeyState(0x5B) < 0) mods |= UserInput.Keyboard.KeyMod.WinL;
            if (GetKeyState(0x5C) < 0) mods |= UserInput.Keyboard.KeyMod.WinR;
            if (GetKeyState(0xA0) < 0) mods |= UserInput.Keyboard.KeyMod.ShiftL;
            if (GetKeyState(0xA1) < 0) mods |= UserInput.Keyboard.KeyMod.ShiftR;
            return mods;
        }

        [DllImport("user32.dll")]
        private static extern int ShowCursor(bool show);

        /// <summary>Shows or hides the mouse pointer, whatever the display count was.</summary>
        public static bool CursorVisible
        {
            set
            {
                if (value)
                    while (ShowCursor(true) < 0) { }
                else
                    while (ShowCursor(false) >= 0) { }
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returnLength);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr sidString);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        private const int TokenUser = 1;

        /// <summary>The string form of the SID of the user that the process runs as.</summary>
        public static string GetProcSid(IntPtr processHandle)
        {
            IntPtr token;
            if (!OpenProcessTokenNative(processHandle, (uint)TokenAccessLevels.Query, out token))
                throw new Win32Exception();
            try
            {
                // TOKEN_USER starts with the pointer to the SID, which lies in the same buffer.
                int length;
                GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out length);
                IntPtr tokenUser = Marshal.AllocHGlobal(length);
                try
                {
                    IntPtr sidString;
                    if (!GetTokenInformation(token, TokenUser, tokenUser, length, out length)
                        || !ConvertSidToStringSid(Marshal.ReadIntPtr(tokenUser), out sidString))
                        throw new Win32Exception();
                    try
                    {
                        return Marshal.PtrToStringUni(sidString);
                    }
                    finally
                    {
                        LocalFree(sidString);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(tokenUser);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState, int length, IntPtr previous, IntPtr returnLength);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint flags, uint reason);

        private const uint EWX_LOGOFF = 0x0, EWX_SHUTDOWN = 0x1, EWX_REBOOT = 0x2, EWX_FORCE = 0x4, EWX_POWEROFF = 0x8;

        /// <summary>Ends the Windows session, with the shutdown privilege enabled first.</summary>
        private static bool ExitWindows(uint flags, bool force)
        {
            IntPtr token;
            if (OpenProcessTokenNative(Process.GetCurrentProcess().Handle, (uint)(TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query), out token))
            {
                var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = 2 /* SE_PRIVILEGE_ENABLED */ };
                if (LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Luid))
                    AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
                CloseHandle(token);
            }
            return ExitWindowsEx(flags | (force ? EWX_FORCE : 0), 0);
        }

        public static bool RebootWindows(bool force) { return ExitWindows(EWX_REBOOT, force); }

        public static bool ShutDownWindows(bool force) { return ExitWindows(EWX_SHUTDOWN | EWX_POWEROFF, force); }

        public static bool LogOffWindows(bool force) { return ExitWindows(EWX_LOGOFF, force); }

        #endregion
        #region Windows and messages used by the client's dialog blocking and devices

        public static bool TerminateProcess(Process process, int exitCode) { return TerminateProcess(process.Handle, exitCode); }

        [DllImport("user32.dll")]
        public static extern IntPtr GetDlgItem(IntPtr hDlg, int id);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        public static extern bool RegisterShellHookWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool DeregisterShellHookWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetTaskmanWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string message);

        /// <summary>The shell hook message, once RegisterWindowMessage("SHELLHOOK") has named it.</summary>
        public static uint WM_SHELLHOOKMESSAGE;

        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX, ptY;
        }

        [DllImport("user32.dll")]
        public static extern bool GetMessage(out MSG msg, IntPtr hWnd, uint filterMin, uint filterMax);

        [DllImport("user32.dll")]
        public static extern IntPtr DispatchMessage(ref MSG msg);

        public enum DeviceNotification
        {
            DBT_DEVTYP_DEVICEINTERFACE = 0x5,
        }

        public enum DeviceType
        {
            DBT_DEVTYP_DEVICEINTERFACE = 0x5,
        }

        public enum DeviceChange
        {
            DBT_DEVICEARRIVAL = 0x8000,
            DBT_DEVICEREMOVECOMPLETE = 0x8004,
        }

        [Flags]
        public enum RegisterDeviceNotificationFlags : uint
        {
            DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x4,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;

            public DEV_BROADCAST_HDR(DeviceNotification type)
            {
                dbch_size = Marshal.SizeOf(typeof(DEV_BROADCAST_HDR));
                dbch_devicetype = (int)type;
                dbch_reserved = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DEV_BROADCAST_HDR filter, uint flags);

        #endregion
    }
}
