/*
 * Runs one ServerTaskBase at a time on an ActionScheduler schedule and reschedules it from each
 * task's completion result. DoWork creates a task and starts it asynchronously. The task's
 * TaskComplete handler lets a subclass adjust the result through OnTaskComplete, sets up the next
 * run and clears the running flag. The IShutdownWait members forward to the current task when it
 * implements that interface, and otherwise fall back to the runner's own state.
 */
using System;
using System.Threading;
using BRIRONO.Shared.UtilityLib;
using static BRIRONO.Shared.UtilityLib.ActionScheduler;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;

namespace BRIRONO.DormeRo.Client.Platform.Client {
	internal partial class ServerTaskRunner<T,U> :
		IShutdownWait
		where T : ServerTaskBase<U>, new() {
		private object[] NewTaskParameters;

		private long _isRunning;
		private volatile bool ShuttingDown;

		public TimeSpan? Interval { get; private set; }

		public ScheduledAction Action { get; private set; }
		public T ServerTask { get; private set; }


		public ServerTaskRunner()
			: this(null, null, new object[0]) {
		}

		public ServerTaskRunner(TimeSpan? firstRun)
			: this(firstRun, null, new object[0]) {
		}

		public ServerTaskRunner(TimeSpan? firstRun, TimeSpan? interval)
			: this(firstRun, interval, new object[0]) {
		}

		public ServerTaskRunner(TimeSpan? firstRun, TimeSpan? interval, params object[] newTaskParams) {
			NewTaskParameters = newTaskParams ?? new object[0];
			Interval = interval;
			// Without a first-run time nothing is scheduled, and DoWork runs only when called
			// directly.
			if (!firstRun.HasValue)
				return;
			if (interval.HasValue)
				Action = ActionScheduler.DoInfinite(this.DoWork, firstRun.Value, interval.Value);
			else
				Action = ActionScheduler.DoOnce(this.DoWork, firstRun.Value);
		}

		public virtual void DoWork() {
			//Ignore requests to do work if shutting down
			if (ShuttingDown)
				return;

			//Atomically determine if the current object is already running a task
			//Exit if so;
			if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
				return;

			//Peform work
			try {
				ServerTask = GetNewTask();
				ServerTask.TaskComplete += ServerTask_TaskComplete;
				ServerTask.ExecuteAsync();
			} catch (Exception) {
				// A failed start clears the flag so that a later DoWork can try again, then
				// rethrows.
				Interlocked.Exchange(ref _isRunning, 0);
				throw;
			}
		}

		private void ServerTask_TaskComplete(object sender, ServerTaskCompleteEventArgs<U> e) {
			try {
				ServerTask = default(T); 
				// A one-shot runner always ends its action; a repeating one ends it only when the
				// task asks for new timing.
				if (Interval == null || e.NextWork != null) {
					if (Action != null) {
						Action.EndJob();
						Action = null;
					}
				}
				// Called after the old action is ended but before rescheduling, so a subclass that
				// sets e.NextWork decides the next run.
				OnTaskComplete(e);
				if (e.NextWork != null) {
					// A repeating runner adopts NextWork as its new interval; a one-shot runner
					// runs once more after that delay.
					if (Interval != null) {
						Interval = e.NextWork;
						Action = ActionScheduler.DoInfinite(this.DoWork, Interval.Value);
					}else
						Action = ActionScheduler.DoOnce(this.DoWork, e.NextWork.Value);
				}
			} finally {
				Interlocked.Exchange(ref _isRunning, 0);
			}
		}

		protected virtual void OnTaskComplete(ServerTaskCompleteEventArgs<U> e) { }


		#region IShutdownWait Contract

		public virtual string Description {
			get {
				IShutdownWait shutdownWait = ServerTask as IShutdownWait;
				if (shutdownWait == null) return typeof(T).Name;
				return shutdownWait.Description;
			}
		}

		public bool IsRunning {
			get {
				IShutdownWait shutdownWait = ServerTask as IShutdownWait;
				if (shutdownWait == null) {
					// With no IShutdownWait task, the runner counts as running when the flag is
					// set or the scheduled action is running.
					return (Interlocked.Read(ref _isRunning) > 0) || (Action != null && Action.IsRunning);
				}
				return shutdownWait.IsRunning;
			}
		}

		public virtual void Shutdown() {
			// Setting ShuttingDown first makes any later DoWork call return at once.
			ShuttingDown = true;
			if (Action != null)
				Action.EndJob();

			IShutdownWait shutdownWait = ServerTask as IShutdownWait;
			if (shutdownWait == null) return;
			shutdownWait.Shutdown();
		}

		public virtual TimeSpan MinWaitTime {
			get {
				IShutdownWait shutdownWait = ServerTask as IShutdownWait;
				// Falls back to 5 seconds when the task cannot report its own wait time.
				if (shutdownWait == null) return TimeSpan.FromSeconds(5d);
				return shutdownWait.MinWaitTime;
			}
		}

		public virtual void Kill() {
			ShuttingDown = true;
			if (Action != null)
				Action.EndJob();

			IShutdownWait shutdownWait = ServerTask as IShutdownWait;
			if (shutdownWait == null) return;
			shutdownWait.Kill();
		}

		#endregion


	}
}
