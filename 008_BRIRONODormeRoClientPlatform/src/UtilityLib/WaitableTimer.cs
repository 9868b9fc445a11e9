using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// A timer over a Windows waitable timer, which can wake the machine from sleep when it is
    /// due (ResumeSuspended).
    /// </summary>
    public class WaitableTimer : IDisposable
    {
        public class ElapsedEventArgs : EventArgs
        {
            public DateTime SignalTime { get; internal set; }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeWaitHandle CreateWaitableTimer(IntPtr attributes, bool manualReset, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, IntPtr completionRoutine, IntPtr arg, bool resume);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelWaitableTimer(SafeWaitHandle timer);

        private EventWaitHandle _handle;
        private RegisteredWaitHandle _wait;

        public event EventHandler<ElapsedEventArgs> Elapsed;

        /// <summary>Milliseconds until the timer is due, and between runs when AutoReset.</summary>
        public double Interval { get; set; }
        public bool AutoReset { get; set; }
        public bool ResumeSuspended { get; set; }
        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public void Start()
        {
            Stop();
            _handle = new EventWaitHandle(false, EventResetMode.AutoReset);
            _handle.SafeWaitHandle = CreateWaitableTimer(IntPtr.Zero, false, null);
            if (_handle.SafeWaitHandle.IsInvalid)
                throw new Win32Exception();
            // A negative due time is relative, in 100-ns units.
            long due = -(long)(Interval * 10000);
            if (!SetWaitableTimer(_handle.SafeWaitHandle, ref due, AutoReset ? (int)Interval : 0, IntPtr.Zero, IntPtr.Zero, ResumeSuspended))
                throw new Win32Exception();
            _wait = ThreadPool.RegisterWaitForSingleObject(_handle, OnSignaled, null, Timeout.Infinite, !AutoReset);
        }

        private void OnSignaled(object state, bool timedOut)
        {
            var handler = Elapsed;
            if (handler == null) return;
            var e = new ElapsedEventArgs { SignalTime = DateTime.Now };
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
                SynchronizingObject.BeginInvoke(handler, new object[] { this, e });
            else
                handler(this, e);
        }

        public void Stop()
        {
            _wait?.Unregister(null);
            _wait = null;
            if (_handle != null)
            {
                CancelWaitableTimer(_handle.SafeWaitHandle);
                _handle.Dispose();
                _handle = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
