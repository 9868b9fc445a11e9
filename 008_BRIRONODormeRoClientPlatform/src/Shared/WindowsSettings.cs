using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace BRIRONO.DormeRo.Client.Platform.Shared.WindowsSettings
{
    /// <summary>
    /// Settings of the Windows machine: the account Windows logs on with by itself (the Winlogon
    /// registry values).
    /// </summary>
    internal class WindowsSystemSpecificSettings
    {
        public AutoLogon AutoLogonSettings { get; } = new AutoLogon();

        internal class AutoLogon
        {
            private const string WinlogonKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

            public string DefaultDomainName { get { return Get("DefaultDomainName"); } set { Registry.SetValue(WinlogonKey, "DefaultDomainName", value ?? ""); } }
            public string DefaultUserName { get { return Get("DefaultUserName"); } set { Registry.SetValue(WinlogonKey, "DefaultUserName", value ?? ""); } }
            public string DefaultPassword { get { return Get("DefaultPassword"); } }

            private static string Get(string name)
            {
                return Registry.GetValue(WinlogonKey, name, "") as string ?? "";
            }
        }
    }

    /// <summary>
    /// Settings of another Windows user, read and written in that user's own registry: the shell
    /// Windows starts for them (empty for Explorer) and whether the DormeRo Client starts when they
    /// log on. Creating one logs the user on (a Win32Exception when the credentials fail) and loads
    /// their profile until it is disposed.
    /// </summary>
    internal class WindowsUserSpecificSettings : IDisposable
    {
        private const string ShellKey = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName = "DormeRo Client";

        private IntPtr token;
        private PROFILEINFO profile;
        private readonly string sid;

        public WindowsUserSpecificSettings(string domain, string user, string password)
        {
            if (!LogonUser(user, string.IsNullOrEmpty(domain) ? "." : domain, password, 2 /* LOGON32_LOGON_INTERACTIVE */, 0, out token))
                throw new Win32Exception();

            profile = new PROFILEINFO { dwSize = Marshal.SizeOf(typeof(PROFILEINFO)), lpUserName = user };
            if (!LoadUserProfile(token, ref profile))
            {
                var error = new Win32Exception();
                OS_Win.CloseHandle(token);
                throw error;
            }

            using (var identity = new WindowsIdentity(token))
                sid = identity.User.Value;
        }

        public string Shell
        {
            get { return Read(ShellKey, "Shell"); }
            set { Write(ShellKey, "Shell", value); }
        }

        public bool RunAtLogin
        {
            get { return !string.IsNullOrEmpty(Read(RunKey, RunValueName)); }
            set { Write(RunKey, RunValueName, value ? "\"" + Globals.GetInstallDir() + "DormeRo Client.exe\"" : null); }
        }

        private string Read(string key, string name)
        {
            using (var k = Registry.Users.OpenSubKey(sid + "\\" + key))
                return k?.GetValue(name) as string;
        }

        /// <summary>
        /// An empty or null value removes the entry.
        /// </summary>
        private void Write(string key, string name, string value)
        {
            using (var k = Registry.Users.CreateSubKey(sid + "\\" + key))
            {
                if (string.IsNullOrEmpty(value))
                    k.DeleteValue(name, false);
                else
                    k.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            if (token == IntPtr.Zero)
                return;
            UnloadUserProfile(token, profile.hProfile);
            OS_Win.CloseHandle(token);
            token = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROFILEINFO
        {
            public int dwSize;
            public int dwFlags;
            public string lpUserName;
            public string lpProfilePath;
            public string lpDefaultPath;
            public string lpServerName;
            public string lpPolicyPath;
            public IntPtr hProfile;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("userenv.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LoadUserProfile(IntPtr hToken, ref PROFILEINFO lpProfileInfo);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);
    }
}
