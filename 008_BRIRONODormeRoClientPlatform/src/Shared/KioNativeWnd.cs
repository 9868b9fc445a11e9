using System;
using System.Drawing;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// A window of any process, by its handle. A window without a handle (IsSet false) does
    /// nothing and answers false.
    /// </summary>
    internal class KioNativeWnd
    {
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        private const int SW_HIDE = 0, SW_SHOWNORMAL = 1, SW_SHOWMINIMIZED = 2, SW_SHOWMAXIMIZED = 3, SW_SHOWNOACTIVATE = 4, SW_RESTORE = 9;
        private static readonly IntPtr HWND_TOP = IntPtr.Zero, HWND_BOTTOM = (IntPtr)1, HWND_TOPMOST = (IntPtr)(-1), HWND_NOTOPMOST = (IntPtr)(-2);

        public IntPtr Handle { get; set; }

        public KioNativeWnd() : this(IntPtr.Zero)
        {
        }

        public KioNativeWnd(IntPtr handle)
        {
            Handle = handle;
        }

        public bool IsSet() { return Handle != IntPtr.Zero; }

        public void Unset() { Handle = IntPtr.Zero; }

        public bool Show() { return IsSet() && Show(SW_SHOWNORMAL); }

        public bool ShowNoActivate() { return IsSet() && Show(SW_SHOWNOACTIVATE); }

        public bool Hide() { return IsSet() && Show(SW_HIDE); }

        public bool Restore() { return IsSet() && Show(SW_RESTORE); }

        public bool Minimize() { return IsSet() && Show(SW_SHOWMINIMIZED); }

        public bool Maximize() { return IsSet() && Show(SW_SHOWMAXIMIZED); }

        // ShowWindow answers whether the window was visible before, not whether the call worked.
        private bool Show(int cmd) { OS_Win.ShowWindow(Handle, cmd); return OS_Win.IsWindow(Handle); }

        public bool IsVisible() { return IsSet() && OS_Win.IsWindowVisible(Handle); }

        public bool IsMinimized() { return IsSet() && OS_Win.IsIconic(Handle); }

        public bool BringToFront() { return IsSet() && OS_Win.SetForegroundWindow(Handle); }

        public bool SendToBack() { return IsSet() && OS_Win.SetWindowPos(Handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE); }

        public bool SetTopMost(bool topMost) { return IsSet() && OS_Win.SetWindowPos(Handle, topMost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE); }

        /// <summary>The window's screen rectangle; empty when it has none.</summary>
        public Rectangle GetBounds()
        {
            OS_Win.RECT r;
            if (!IsSet() || !OS_Win.GetWindowRect(Handle, out r))
            {
                return Rectangle.Empty;
            }
            return Rectangle.FromLTRB(r.l, r.t, r.r, r.b);
        }

        /// <summary>Moves and sizes the window; false when Windows refuses (see GetLastWin32Error).</summary>
        public bool SetBounds(int x, int y, int w, int h)
        {
            return OS_Win.SetWindowPos(Handle, IntPtr.Zero, x, y, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
        }

        public bool SetPosition(int x, int y) { return IsSet() && OS_Win.SetWindowPos(Handle, HWND_TOP, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE); }

        public bool SetSize(int w, int h) { return IsSet() && OS_Win.SetWindowPos(Handle, HWND_TOP, 0, 0, w, h, SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE); }
    }
}
