using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// A window of any process, by its handle.
    /// </summary>
    internal class KioNativeWnd
    {
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        public IntPtr Handle { get; private set; }

        public KioNativeWnd(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>Moves and sizes the window; false when Windows refuses (see GetLastWin32Error).</summary>
        public bool SetBounds(int x, int y, int w, int h)
        {
            return OS_Win.SetWindowPos(Handle, IntPtr.Zero, x, y, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
        }
    }
}
