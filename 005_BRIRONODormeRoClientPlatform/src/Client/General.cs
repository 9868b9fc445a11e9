/*
 * Runs two recurring jobs from the main poll loop: downloading remote settings on a background
 * thread, and evaluating the configured scheduled tasks. Init registers a shutdown-wait helper and
 * arms the first download. Poll must then be called repeatedly. It starts a download once process
 * uptime passes _nextSettingsDownloadMillis, and each finished download re-arms that time from the
 * poll interval. Scheduled tasks can change the thread execution state, queue monitor-off or
 * suspend actions for session end, start upload threads, or restart or shut down, which ends the
 * current pass. The ISW_ methods let application shutdown wait for, signal and abort the download
 * thread.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Shared.Scheduling;
using BRIRONO.Shared.UtilityLib;
using BRIRONO.Shared.UtilityLib.Scheduling;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
	static class General
	{
		/// <summary>
		/// Created only on the first Init, so calling Init again does not add a duplicate entry to
		/// Globals.ShutdownWaitList.
		/// </summary>
		private static StaticShutdownWaitHelper _shutdownWaitHelper;

		public static void Init()
		{
			System.Net.ServicePointManager.Expect100Continue = Globals.Settings.general.send100ContinueBeforeDotNetRequests;
			if (_shutdownWaitHelper == null)
			{
				_shutdownWaitHelper = new StaticShutdownWaitHelper(ISW_Description, ISW_IsRunning, ISW_Shutdown, ISW_MinWaitTime, ISW_Kill);
				Globals.ShutdownWaitList.Add(_shutdownWaitHelper);
			}

			if (Globals.Settings.general.remoteSettingsEnabled)
			{
				// CompareExchange from 0 to 1 arms the first download at uptime 1 ms, so the next
				// Poll starts it, without overwriting a time a previous download has already set.
				Interlocked.CompareExchange(ref _nextSettingsDownloadMillis, 1, 0);
			}
		}

		/// <summary>
		/// Settings are checked before tasks on each call; a download runs on its own thread, so
		/// this call does not wait for it.
		/// </summary>
		public static void Poll()
		{
			PollSettingsDownload();
			PollScheduledTasks();
		}

		#region Settings Download

		/// <summary>
		/// Second guard against overlapping downloads, also reported by ISW_IsRunning; set and
		/// cleared only inside DownloadRemoteSettings.
		/// </summary>
		static bool _downloadingRemoteSettings = false;
		/// <summary>
		/// Process uptime in milliseconds after which a download may start; 0 means disarmed. It is
		/// accessed through Interlocked because the download thread rewrites it.
		/// </summary>
		static long _nextSettingsDownloadMillis = 0L;
		static Thread _settingsDownloadThread = null;

		static void PollSettingsDownload()
		{
			var nextSdMillis = Interlocked.Read(ref _nextSettingsDownloadMillis);

			// A thread that is still alive blocks a new one even when the due time has passed.
			if (_settingsDownloadThread == null || !_settingsDownloadThread.IsAlive)
			{
				// Example: a 30-minute poll interval and a download that finished at uptime 60000
				// give 60000 + 1800000 = 1860000, so the next thread starts on the first Poll
				// after that.
				if (nextSdMillis != 0 && Globals.GetProcUptimeMs() > nextSdMillis)
				{
					var kioPath = Globals.Settings._saveId;
					(_settingsDownloadThread = new System.Threading.Thread((o) => { DownloadRemoteSettings(o as string); }) { IsBackground = true }).Start(kioPath);
				}
			}
		}

		public static void DownloadRemoteSettings(string curSaveId)
		{
			if (!Globals.Settings.general.remoteSettingsEnabled || _downloadingRemoteSettings)
			{
				return;
			}

			_downloadingRemoteSettings = true;
			// Disarms the schedule while this download runs; the outer finally re-arms it.
			Interlocked.Exchange(ref _nextSettingsDownloadMillis, 0L);

			string tmpFilePath = null;
			try
			{
				bool? jsonOutput;
				var settPackageZip = RemoteSettingsDownloadHelper.DownloadRemoteSettings(Globals.Settings.general.remoteSettingsUrl, Globals.Settings._saveId, out tmpFilePath, out jsonOutput);
				// A null result means there is nothing to import; the finally still removes the
				// temp file and re-arms.
				if (settPackageZip == null)
				{
					return;
				}

				// Retries once per second until content-update mode is granted or shutdown is
				// requested, with no timeout.
				while (!KioApp.TryEnterContentUpdateMode(KioApp.ContentUpdateModes.RemotePackage) && !ShouldShutdown)
				{
					Thread.Sleep(1000);
				}

				// A shutdown requested during the wait abandons the import before any settings
				// file is written.
				Thread.Sleep(1000);
				if (ShouldShutdown)
				{
					return;
				}

				try
				{
					KioMessageControl.ShowMessage("Importing remote settings file.");
					// A null jsonOutput is treated as a package, not JSON.
					if (jsonOutput.HasValue && jsonOutput.Value)
					{
						// The JSON form is rewritten as the default settings file; the other form
						// goes through ImportPackage.
						var newData = KioSettings.FromJSONFile(settPackageZip.FullName);
						newData.ToJSONFile(Globals.DefaultSettingsPath, false);
					}
					else
					{
						KioSettings.ImportPackage(settPackageZip.FullName);
					}
				}
				finally
				{
					// Do restart first to ensure similar behaviour regardless of restart or exit messages
					KioApp.RestartAfterExit = true;
					// Runs whether or not the import threw, so the app restarts on whatever
					// settings are now on disk; an exception still reaches the catch below.
					KioApp.PostExitMsg();
				}
			}
			catch (ThreadAbortException)
			{
				// Rethrown so an abort from ISW_Kill is not logged as a settings failure.
				throw;
			}
			catch (Exception ex)
			{
				Log.Err($"Error while processing remote settings file from:\n{Globals.Settings.general.remoteSettingsUrl}\n\n{ex.ToString()}");
				KioMessageControl.ShowMessage("Failed to process remote settings file.", KioSettings.UserInterface.PublicLogLevel.Normal, LogType.Err);
			}
			finally
			{
				if (!string.IsNullOrWhiteSpace(tmpFilePath) && File.Exists(tmpFilePath))
				{
					Utils.DeleteFileSafe(tmpFilePath);
				}

				// A zero or negative interval leaves the schedule disarmed, so no further
				// automatic download happens until Init arms it again.
				var pollTs = Globals.Settings.general.remoteSettingsPollTs;
				if (pollTs.TotalSeconds > 0)
				{
					Interlocked.Exchange(ref _nextSettingsDownloadMillis, Globals.GetProcUptimeMs() + (long)Globals.Settings.general.remoteSettingsPollTs.TotalMilliseconds);
				}
				// Cleared last, so ISW_IsRunning reports running until clean-up and re-arming are
				// done.
				_downloadingRemoteSettings = false;
			}
		}

		#endregion

		#region Scheduled Tasks

		/// <summary>
		/// Shared by every warning from task processing, so a task that fails on every poll does
		/// not flood the log.
		/// </summary>
		private static readonly BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.SimpleThrottle _processScheduledTaskThrottle = new BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log.SimpleThrottle(60, LogType.Err | LogType.Warn | LogType.Info);

		private static void PollScheduledTasks()
		{
			var stCol = Globals.Settings.general.ScheduledTasks;
			if (stCol == null || stCol.Count < 1)
			{
				return;
			}

			// Collected and removed after the loop, because stCol cannot be changed while it is
			// being enumerated.
			var oneOffSchedules = new System.Collections.Generic.List<ScheduledTask>();
			// Each flag stays true unless an active sleep task claims that part of the execution
			// state; unclaimed parts are reset to the configured defaults after the loop.
			bool shouldResetTaskWake = true;
			bool shouldResetScreenWake = true;

			foreach (var st in stCol)
			{
				ScheduleOccurrence occurrence;
				ScheduledTask.ScheduleState currentState = st.CheckNow(out occurrence);

				switch (currentState)
				{
					case ScheduledTask.ScheduleState.Never:
						oneOffSchedules.Add(st);
						break;
					case ScheduledTask.ScheduleState.Start:
					case ScheduledTask.ScheduleState.Active:
					{
						if (st.Task == Tasks.AllowScreenSleep) shouldResetScreenWake = false;
						else if (st.Task == Tasks.AllowKioskSleep) shouldResetTaskWake = false;
						// False means the app is exiting, restarting or rebooting. The method
						// returns at once and skips the remaining tasks, the wake reset and the
						// one-off clean-up.
						if (!ProcessScheduledTask(st, occurrence, currentState)) return;
					}
					break;
					case ScheduledTask.ScheduleState.None:
						break;
				}
			}

			if (shouldResetScreenWake || shouldResetTaskWake)
			{
				// Each value is true when the matching option is absent from allowedPowerOptions;
				// a part held by an active sleep task is passed as null.
				bool allowScreenSleep = !Globals.Settings.general.allowedPowerOptions.HasFlag(KioSettings.General.WindowsPowerOptions.ScreenSleep);
				bool allowTaskWake = !Globals.Settings.general.allowedPowerOptions.HasFlag(KioSettings.General.WindowsPowerOptions.MachineSleep);
				if (KioApp.SetThreadExecutionState(shouldResetScreenWake ? allowScreenSleep : (bool?)null, shouldResetTaskWake ? allowTaskWake : (bool?)null))
				{
					if (shouldResetScreenWake)
					{
						// The monitor is switched back on only when the screen part was reset and
						// the call returns true, which undoes a monitor-off from an ended sleep
						// window.
						SetMonitorPower(off: false);
					}
				}
			}

			// Clean-up one-off schedules.
			foreach (var st in oneOffSchedules)
			{
				// Removes Never-state schedules so later polls no longer check them.
				stCol.Remove(st);
			}
		}

		/// <summary>
		/// Returns false only for restart, reboot and shutdown. Unknown tasks and exceptions are
		/// logged through the throttle and return true, so polling continues.
		/// </summary>
		private static bool ProcessScheduledTask(ScheduledTask st, ScheduleOccurrence occurrence, ScheduledTask.ScheduleState currentState)
		{
			if (st == null || currentState == ScheduledTask.ScheduleState.None || currentState == ScheduledTask.ScheduleState.Never)
			{
				return true;
			}

			try
			{
				switch (st.Task)
				{
					case Tasks.NoOp:
						return true;

					case Tasks.AllowScreenSleep:
						// Called on every Start and Active pass of the window.
						KioApp.SetThreadExecutionState(false);

						// When ScreenSleep is in allowedPowerOptions, nothing is queued.
						if (Globals.Settings.general.allowedPowerOptions.HasFlag(KioSettings.General.WindowsPowerOptions.ScreenSleep))
						{
							return true;
						}

						// Only on Start, so the session-end action is queued once per occurrence
						// instead of on every poll.
						if (currentState == ScheduledTask.ScheduleState.Start)
						{
							UserSession.QueueSessionEndTask((Action<Object>)((o) =>
								{
									// The monitor goes off only if session end still falls inside
									// the occurrence.
									if ((o as BRIRONO.Shared.UtilityLib.Scheduling.ScheduleOccurrence).CheckDateTime(System.DateTime.Now))
									{
										SetMonitorPower(off: true);
									}
								}),
								occurrence);
						}


						return true;

					case Tasks.AllowKioskSleep:
						KioApp.SetThreadExecutionState(taskWake: false);

						if (Globals.Settings.general.allowedPowerOptions.HasFlag(KioSettings.General.WindowsPowerOptions.MachineSleep))
						{
							return true;
						}

						if (currentState == ScheduledTask.ScheduleState.Start)
						{
							// Interval is the rounded time in milliseconds until the occurrence
							// ends; an end 90 minutes away gives 5400000. SynchronizingObject
							// raises Elapsed on the main thread.
							var kioskWakeTimer = new WaitableTimer()
							{
								Interval = Math.Round((occurrence.End - DateTime.Now).TotalMilliseconds, 0),
								AutoReset = false,
								ResumeSuspended = true,
								SynchronizingObject = Globals.MainThreadSyncObject as ISynchronizeInvoke,
							};
							kioskWakeTimer.Elapsed += kioskWakeTimer_Elapsed;
							kioskWakeTimer.Start();

							UserSession.QueueSessionEndTask((Action<Object>)((o) =>
							{
								if ((o as BRIRONO.Shared.UtilityLib.Scheduling.ScheduleOccurrence).CheckDateTime(System.DateTime.Now))
								{
									// Arguments are force = true and disableWakeEvent = false, so
									// wake events such as the timer above stay enabled while
									// suspended.
									Application.SetSuspendState(PowerState.Suspend, true, false);
								}
							}),
							occurrence);
						}

						return true;

					case Tasks.ContentUpdate:
						// Only the model for which KWServer.Init sets up the server has one to talk to
						if (MachineSettings.Current.licenseInfo.model == BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo.Model.Full)
						{
							Log.Info("Performing content update for scheduled action.");
							// Runs on a background thread so Poll is not blocked and the upload
							// does not keep the process alive.
							new Thread(KWServer.DoContentUpdate) { IsBackground = true }.Start();
						}
						return true;

					case Tasks.StatsUpload:
						// Only the model for which KWServer.Init sets up the server has one to talk to
						if (MachineSettings.Current.licenseInfo.model == BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo.Model.Full)
						{
							Log.Info("Performing stats upload for scheduled action.");
							new Thread(KWServer.DoStatsUpload) { IsBackground = true }.Start();
						}
						return true;

					case Tasks.AppLogUpload:
						// Only the model for which KWServer.Init sets up the server has one to talk to
						if (MachineSettings.Current.licenseInfo.model == BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo.Model.Full)
						{
							Log.Info("Performing app log upload for scheduled action.");
							new Thread(KWServer.DoAppLogUpload) { IsBackground = true }.Start();
						}
						return true;

					case Tasks.RestartKioWare:
						Log.Warn($"Restarting KioWare for scheduled task '{st.Description}'.");
						KioApp.RestartAfterExit = true;
						KioApp.Exit();
						return false;

					case Tasks.RestartKiosk:
						Log.Warn($"Rebooting kiosk for scheduled task '{st.Description}'.");
						OS_Win.RebootWindows(true);
						// The exit is posted after the reboot request, and false stops the rest of
						// the poll pass.
						KioApp.PostExitMsg();
						return false;

					case Tasks.ShutdownKiosk:
						Log.Warn($"Shutting down kiosk for scheduled task '{st.Description}'.");
						OS_Win.ShutDownWindows(true);
						KioApp.PostExitMsg();
						return false;

					default:
						Shared.Logging.Log.DiagWarn($"Unknown scheduled task type '{st.Task}' for schedule '{st.Description}'.", _processScheduledTaskThrottle);
						return true;
				}
			}
			catch (Exception ex)
			{
				Shared.Logging.Log.DiagWarn($"Error occurred for task type '{st.Task}' for schedule '{st.Description}':\r\n\r\n{ex.ToString()}", _processScheduledTaskThrottle);
				return true;
			}
		}

		/// <summary>
		/// Re-evaluates the tasks when the sleep window ends, so the execution state and monitor
		/// are reset without waiting for the next Poll. The one-shot timer is then disposed.
		/// </summary>
		static private void kioskWakeTimer_Elapsed(object sender, WaitableTimer.ElapsedEventArgs e)
		{
			PollScheduledTasks();

			(sender as IDisposable)?.Dispose();
		}

		internal static void SetMonitorPower(bool off)
		{
			if (off)
			{
				// http://msdn.microsoft.com/en-us/library/windows/desktop/aa391444%28v=vs.85%29.aspx#monitorpower
				OS_Win.SendMessage(KioApp.MainWndHwnd, OS_Win.WM_SYSCOMMAND, (IntPtr)OS_Win.SC_MONITORPOWER, (IntPtr)OS_Win.MONITOR_OFF);
			}
			else
			{
				OS_Win.SendMessage(KioApp.MainWndHwnd, OS_Win.WM_SYSCOMMAND, (IntPtr)OS_Win.SC_MONITORPOWER, (IntPtr)OS_Win.MONITOR_ON);
				// Turning the monitor on also nudges the mouse.
				Utils.NudgeMouse();
			}
		}

		#endregion

		#region Shutdown IWault

		/// <summary>
		/// A 0/1 flag accessed through Interlocked because the download thread reads it while
		/// shutdown sets it.
		/// </summary>
		static long _shouldShutdown = 0L;
		static long _minShutdownWaitTime = 600;	// Wait at least 10 minutes

		internal static bool ShouldShutdown {
			get { return Interlocked.Read(ref _shouldShutdown) != 0; }
			private set { Interlocked.Exchange(ref _shouldShutdown, value ? 1 : 0); }
		}

		private static string ISW_Description()
		{
			return typeof(General).Name;
		}

		/// <summary>
		/// Running while the download flag is set or the thread is still alive.
		/// </summary>
		private static bool ISW_IsRunning()
		{
			return _downloadingRemoteSettings ||
				(_settingsDownloadThread != null && _settingsDownloadThread.IsAlive);
		}

		private static void ISW_Shutdown()
		{
			ShouldShutdown = true;
		}

		private static TimeSpan ISW_MinWaitTime()
		{
			return TimeSpan.FromSeconds(Interlocked.Read(ref _minShutdownWaitTime));
		}

		private static void ISW_Kill()
		{
			ISW_Shutdown();
			// Sets the flag before aborting; any exception is swallowed, including the
			// NullReferenceException when no download thread was ever created.
			try { _settingsDownloadThread.Abort(); } catch (Exception) { }
		}

		#endregion
	}
}
