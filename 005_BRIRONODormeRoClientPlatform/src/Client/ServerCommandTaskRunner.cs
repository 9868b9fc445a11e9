/*
 * Runs a server command task once after a delay and passes each successful result to a callback.
 * The base constructor gets only a first-run time, so each run is scheduled once, and
 * OnTaskComplete decides whether and when the next run happens.
 */
using System;
using BRIRONO.Shared.UtilityLib;
using static BRIRONO.Shared.UtilityLib.ActionScheduler;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;

namespace BRIRONO.DormeRo.Client.Platform.Client {
	internal class ServerCommandTaskRunner : ServerTaskRunner<ServerCommandTask,ServerCommandTask.ServerCommands> {

		private TimeSpan Delay;
		private TimeSpan Retry;

		private IShutdownWait ChildTask;
		private Action<ServerCommandTask.ServerCommands> CommandCallback;


		public ServerCommandTaskRunner(TimeSpan delay, TimeSpan retryDelay, Action<ServerCommandTask.ServerCommands> executeCommandCallback)
			: base(delay) {
			Delay = delay;
			Retry = retryDelay;
			ChildTask = null;
			CommandCallback = executeCommandCallback;
		}

		protected override ServerCommandTask GetNewTask() {
			return new ServerCommandTask(Delay, Retry);
		}

		/// <summary>
		/// A NextWork from the task becomes the delay for later tasks. A failure sets a retry after
		/// Retry, which the base then schedules. A success with no NextWork schedules nothing more.
		/// </summary>
		protected override void OnTaskComplete(ServerTaskCompleteEventArgs<ServerCommandTask.ServerCommands> e) {
			if(e.NextWork != null)
				Delay = e.NextWork.Value;
			if(!e.Success)
				e.NextWork = Retry;

			if(e.Success && CommandCallback != null)
				CommandCallback((ServerCommandTask.ServerCommands)e.Result);
		}

		public override void Shutdown() {
			if (ChildTask != null)
				ChildTask.Shutdown();

			base.Shutdown();
		}

		public override void Kill() {
			if (ChildTask != null)
				ChildTask.Kill();

			base.Kill();
		}

		public override TimeSpan MinWaitTime {
			get {
				if(ChildTask != null && ChildTask.MinWaitTime > base.MinWaitTime)
					return ChildTask.MinWaitTime;

				return base.MinWaitTime;
			}
		}
	}
}
