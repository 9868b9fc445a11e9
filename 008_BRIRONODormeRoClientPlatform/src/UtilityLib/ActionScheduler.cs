using System;
using System.Threading;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// Runs an action on a thread-pool timer once, a number of times, or until ended. With a sync
    /// object, each run goes to that object's thread (a WinForms control, a WPF application or
    /// other dispatcher object) or, for any other object, holds its lock. A delay already past
    /// runs at once.
    /// </summary>
    public static class ActionScheduler
    {
        public static ScheduledAction DoOnce(Action action, TimeSpan delay = default(TimeSpan), object syncObject = null)
        {
            return new ScheduledAction(action, delay, Timeout.InfiniteTimeSpan, 1, syncObject);
        }

        public static ScheduledAction DoInfinite(Action action, TimeSpan interval, object syncObject = null)
        {
            return DoInfinite(action, interval, interval, syncObject);
        }

        public static ScheduledAction DoInfinite(Action action, TimeSpan delay, TimeSpan interval, object syncObject = null)
        {
            return new ScheduledAction(action, delay, interval, -1, syncObject);
        }

        public static ScheduledAction DoMultiple(Action action, TimeSpan interval, int maxRuns, object syncObject = null)
        {
            return DoMultiple(action, interval, interval, maxRuns, syncObject);
        }

        public static ScheduledAction DoMultiple(Action action, TimeSpan delay, TimeSpan interval, int maxRuns, object syncObject = null)
        {
            return new ScheduledAction(action, delay, interval, maxRuns, syncObject);
        }

        public sealed class ScheduledAction : IDisposable
        {
            private readonly Action _action;
            private readonly TimeSpan _interval;
            private readonly object _syncObject;
            private readonly object _stateLock = new object();
            private Timer _timer;
            private int _runsLeft;
            private bool _inRun;

            public event EventHandler Completed;

            public bool IsRunning { get; private set; }

            internal ScheduledAction(Action action, TimeSpan delay, TimeSpan interval, int maxRuns, object syncObject = null)
            {
                _action = action;
                _interval = interval;
                _runsLeft = maxRuns;
                _syncObject = syncObject;
                IsRunning = maxRuns != 0;
                if (IsRunning)
                    _timer = new Timer(OnTimer, null, delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
            }

            private void OnTimer(object state)
            {
                lock (_stateLock)
                {
                    if (!IsRunning) return;
                    _inRun = true;
                }
                try
                {
                    if (_syncObject is System.ComponentModel.ISynchronizeInvoke control && control.InvokeRequired)
                        control.Invoke(_action, null);
                    else if (_syncObject is System.Windows.Threading.DispatcherObject dispatched)
                        RunOn(dispatched);
                    else if (_syncObject != null && !(_syncObject is System.ComponentModel.ISynchronizeInvoke))
                        lock (_syncObject) _action();
                    else
                        _action();
                }
                finally
                {
                    bool more;
                    lock (_stateLock)
                    {
                        _inRun = false;
                        if (_runsLeft > 0) _runsLeft--;
                        more = IsRunning && _runsLeft != 0;
                        if (more) _timer.Change(_interval, Timeout.InfiniteTimeSpan);
                    }
                    if (!more) Finish();
                }
            }

            // Apart, so that OnTimer compiles where WPF's dispatcher is not all there (Mono).
            private void RunOn(System.Windows.Threading.DispatcherObject dispatched)
            {
                dispatched.Dispatcher.Invoke(_action);
            }

            /// <summary>Stops further runs; a run in progress is let finish first.</summary>
            public void EndJob()
            {
                bool finishNow;
                lock (_stateLock)
                {
                    finishNow = IsRunning && !_inRun;
                    _runsLeft = 0;
                    if (_timer != null) _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                if (finishNow) Finish();
            }

            private void Finish()
            {
                lock (_stateLock)
                {
                    if (!IsRunning) return;
                    IsRunning = false;
                }
                Completed?.Invoke(this, EventArgs.Empty);
            }

            public void Dispose()
            {
                EndJob();
                _timer?.Dispose();
            }
        }
    }
}
