/*
 * Wraps a job from ActionScheduler so that it can be tracked and stopped through IShutdownWait.
 * The static factory methods create the scheduled job and pass it to the private constructor. The
 * constructor subscribes to the job's Completed event and, if the job has already stopped, calls
 * the handler directly. The handler's body runs at most once: it clears the running flag and
 * passes this wrapper and the sync object to the optional callback. Shutdown and Kill both set the
 * shutdown flag and end the job, and Kill also clears the running flag at once.
 */
using System;
using System.Threading;
using BRIRONO.Shared.UtilityLib;
using BRIRONO.Shared.UtilityLib.ExtensionMethods;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class ShutdownScheduledAction : IShutdownWait
    {
        /// <summary>
        /// Combined with the wrapped action's own state in IsRunning, so clearing this flag never
        /// hides an action that still reports running.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Stays 0 until the first completion and then becomes 1, which lets the completion handler
        /// act only once.
        /// </summary>
        private int _completedRaised;
        /// <summary>
        /// Shared by all instances, so each wrapper gets its own number in Description: the first
        /// is "ShutdownScheduledAction:1", the next "ShutdownScheduledAction:2".
        /// </summary>
        private static long _counter;
        /// <summary>
        /// Held as a long (0 or 1) rather than a bool so that Interlocked.Read and
        /// Interlocked.Exchange can be used on it.
        /// </summary>
        private long _shouldShutdown = Convert.ToInt64(false);
        private ActionScheduler.ScheduledAction Action { get; set; }
        private Action<ShutdownScheduledAction> OnCompleteCallback { get; set; }
        private object SyncObject { get; set; }

        public string Description { get; set; }

        public TimeSpan MinWaitTime { get; set; }

        public bool IsRunning
        {
            get { return _isRunning || (Action != null && Action.IsRunning); }
            private set { _isRunning = value; }
        }

        public bool ShouldShutdown
        {
            get { return Convert.ToBoolean(Interlocked.Read(ref _shouldShutdown)); }
            private set { Interlocked.Exchange(ref _shouldShutdown, Convert.ToInt64(value)); }
        }

        private ShutdownScheduledAction(ActionScheduler.ScheduledAction sa, Action<ShutdownScheduledAction> onCompleteCallback, object syncObject)
        {
            Action = sa;
            OnCompleteCallback = onCompleteCallback;
            SyncObject = syncObject;
            Description = "ShutdownScheduledAction:" + Interlocked.Increment(ref _counter);
            MinWaitTime = TimeSpan.FromSeconds(5);
            // Set before the completion handler is attached, so the job counts as running
            // from construction until completion.
            IsRunning = true;
            Action.Completed += Action_Completed;
            // Covers a job that finished before the handler was attached. If it finishes between
            // the subscription and this check, both paths call the handler, and the
            // _completedRaised gate lets only one through.
            if (!Action.IsRunning)
            {
                Action_Completed(Action, EventArgs.Empty);
            }
        }

        private void Action_Completed(object sender, EventArgs e)
        {
            // The exchange is atomic, so a second call here returns early even when it races with
            // the first.
            if (Interlocked.Exchange(ref _completedRaised, 1) != 0)
            {
                return;
            }
            IsRunning = false;
            if (OnCompleteCallback != null)
            {
                OnCompleteCallback.Raise(this, SyncObject);
            }
        }

        public void Shutdown()
        {
            ShouldShutdown = true;
            Action.EndJob();
        }

        public void Kill()
        {
            ShouldShutdown = true;
            Action.EndJob();
            // Clears the flag without waiting for Completed. IsRunning still reports true while
            // the wrapped action says it is running.
            IsRunning = false;
        }

        public static ShutdownScheduledAction DoOnce(Action action, TimeSpan delay, object syncObject = null, Action<ShutdownScheduledAction> onCompleteCallback = null)
        {
            // The same syncObject goes to the scheduler and later to the completion callback.
            var sa = ActionScheduler.DoOnce(action, delay, syncObject);
            return new ShutdownScheduledAction(sa, onCompleteCallback, syncObject);
        }

        public static ShutdownScheduledAction DoInfinite(Action action, TimeSpan interval, object syncObject = null, Action<ShutdownScheduledAction> onCompleteCallback = null)
        {
            var sa = ActionScheduler.DoInfinite(action, interval, syncObject);
            return new ShutdownScheduledAction(sa, onCompleteCallback, syncObject);
        }

        public static ShutdownScheduledAction DoInfinite(Action action, TimeSpan delay, TimeSpan interval, object syncObject = null, Action<ShutdownScheduledAction> onCompleteCallback = null)
        {
            var sa = ActionScheduler.DoInfinite(action, delay, interval, syncObject);
            return new ShutdownScheduledAction(sa, onCompleteCallback, syncObject);
        }

        public static ShutdownScheduledAction DoMultiple(Action action, TimeSpan interval, int maxRuns, object syncObject = null, Action<ShutdownScheduledAction> onCompleteCallback = null)
        {
            var sa = ActionScheduler.DoMultiple(action, interval, maxRuns, syncObject);
            return new ShutdownScheduledAction(sa, onCompleteCallback, syncObject);
        }

        public static ShutdownScheduledAction DoMultiple(Action action, TimeSpan delay, TimeSpan interval, int maxRuns, object syncObject = null, Action<ShutdownScheduledAction> onCompleteCallback = null)
        {
            var sa = ActionScheduler.DoMultiple(action, delay, interval, maxRuns, syncObject);
            return new ShutdownScheduledAction(sa, onCompleteCallback, syncObject);
        }
    }
}
