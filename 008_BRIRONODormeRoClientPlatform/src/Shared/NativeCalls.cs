/*
 * Declares native imports: the C runtime memcpy, with overloads that take raw pointers or pin
 * managed byte arrays, and a process check from the client platform's native library.
 */
using System;
using System.Runtime.InteropServices;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    static class NativeCalls
    {
        [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, IntPtr sz);
        public static unsafe IntPtr memcpy(Byte* dest, Byte* src, IntPtr sz) { return memcpy((IntPtr)dest, (IntPtr)src, sz); }
        /// <summary>
        /// Pins dest, then the Byte* overload pins src, so both arrays stay fixed during the native
        /// copy.
        /// </summary>
        public static unsafe IntPtr memcpy(Byte[] dest, Byte[] src, IntPtr sz) { fixed (Byte* pTo = dest) return NativeCalls.memcpy(pTo, src, sz); }
        public static unsafe IntPtr memcpy(Byte* pTo, Byte[] src, IntPtr sz) { fixed (Byte* pSrc = src) return NativeCalls.memcpy((IntPtr)pTo, (IntPtr)pSrc, sz); }

        /// <summary>
        /// The return value is read as a single byte (I1) rather than the default four-byte BOOL.
        /// </summary>
        [DllImport("DormeRo_Client_Platform", CallingConvention = CallingConvention.Cdecl, EntryPoint="?IsProcRunning@DormeRo@@YA_NH@Z")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern Boolean IsProcRunning(Int32 pid);
    } // NativeCalls
}
