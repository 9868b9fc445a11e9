/*
 * Acts as one composite IShutdownWait over all registered waits. Each member call is passed to
 * every entry, and exceptions are swallowed so one failing entry does not stop the rest.
 * ShutdownAllAndWait signals every entry, then signals again once per second while any entry is
 * running, until the longest minimum wait among running entries has passed. It then kills whatever
 * is still running.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib;

using System;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	class ShutdownWaitList : ConcurrentList<IShutdownWait>, IShutdownWait
	{
		#region IShutdownWait

		string IShutdownWait.Description { get { return this.GetType().FullName; } }

		bool IShutdownWait.IsRunning
		{
			get
			{
				bool ret = false;
				foreach (var wait in this)
				{
					// ORs across all entries; an entry that throws counts as not running.
					try { ret |= wait.IsRunning; }
					catch (Exception) { }
				}
				return ret;
			}
		}

		void IShutdownWait.Shutdown()
		{
			foreach (var wait in this)
			{
				try { wait.Shutdown(); }
				catch (Exception) { }
			}
		}

		TimeSpan IShutdownWait.MinWaitTime
		{
			get
			{
				// Minimum of 5 seconds, raised only by entries that are running. A running
				// settings download raises it to 600 seconds.
				TimeSpan longestWaitTime = TimeSpan.FromSeconds(5);
				foreach (var wait in this)
				{
					try
					{
						if (wait.IsRunning)
						{
							var stupidTimeSpan = wait.MinWaitTime;
							if (stupidTimeSpan > longestWaitTime) longestWaitTime = stupidTimeSpan;
						}
					}
					catch (Exception) { }
				}
				return longestWaitTime;
			}
		}

		void IShutdownWait.Kill()
		{
			foreach (var wait in this)
			{
				try
				{
					// Skips stopped entries; if IsRunning throws, the kill is still attempted.
					if (!wait.IsRunning)
					{
						continue;
					}
				}
				catch (Exception) { }

				try
				{
					Shared.Logging.Log.DiagErr($"Attempting to kill IShutdownWait task '{wait.Description}'.");
				}
				catch (Exception) { }

				try
				{
					wait.Kill();
				}
				catch (Exception) { }
			}
		}

		public void ShutdownAllAndWait()
		{
			var ish = this as IShutdownWait;
			ish.Shutdown();

			long startMillis = Globals.GetProcUptimeMs();
			long curMillis = startMillis;

			// MinWaitTime is re-evaluated on every pass, so the limit shrinks when a long-waiting
			// entry stops.
			while (((curMillis - startMillis) < (long)Math.Ceiling(ish.MinWaitTime.TotalMilliseconds)) && ish.IsRunning)
			{
				Thread.Sleep(1000);
				ish.Shutdown();
				curMillis = Globals.GetProcUptimeMs();
			}

			// Force a kill in case stragglers are hanging around. They normally shut down automatically.
			if (ish.IsRunning)
			{
				ish.Kill();
				Thread.Sleep(100);
			}
		}

		#endregion
	}
}
