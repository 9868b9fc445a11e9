using System;
using System.Runtime.InteropServices;

namespace BRIRONO.Shared.UtilityLib.WinAPI
{
    public static class Netapi32
    {
        private enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The name of the domain or workgroup this machine has joined, or null when it has joined
        /// none or the lookup fails.
        /// </summary>
        public static string TryGetDomainOrWorkgroupName()
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                NetJoinStatus status;
                if (NetGetJoinInformation(null, out buffer, out status) != 0)
                    return null;
                if (status != NetJoinStatus.NetSetupDomainName && status != NetJoinStatus.NetSetupWorkgroupName)
                    return null;
                return Marshal.PtrToStringUni(buffer);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    NetApiBufferFree(buffer);
            }
        }
    }
}
