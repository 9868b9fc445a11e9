/*
 * Runs the kiosk client's background traffic with the management server: periodic stats and
 * app-log uploads, heartbeats carrying device status, event-log forwarding, server command
 * handling and staged content updates. Init runs only under a Full license. It registers a
 * shutdown helper and creates each scheduled action or task runner at most once, adding each to a
 * shared ShutdownWaitList. Most workers follow the same pattern. They take a named
 * CrossProcessLock or a monitor, bump the _isRunning counter that ISW_IsRunning reports, run a
 * server task synchronously by waiting on its handle, and poll ShouldShutdown between steps.
 * ContentUpdateStatus exposes the progress of DoContentUpdate, which runs the download, delete,
 * copy, command, cleanup and completion phases in that order.
 */
using BRIRONO.DormeRo.Client.Platform.Client.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.KioWareServer;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.Shared.UtilityLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EventLogMonitor = BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.KioWareServer.Heartbeats.EventLogMonitor;
using UpdateFile = BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer.GetContentListTask.UpdateFile;
using UpdateFileList = BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer.GetContentListTask.UpdateFileList;
using UpdateCommands = BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer.GetContentListTask.UpdateCommands;
using ServerCommands = BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer.ServerCommandTask.ServerCommands;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    #region Global Data

    /// <summary>
    /// All state is static, so one set of timers and runners exists per process. Fields are touched
    /// from timer, watcher and ad-hoc threads, and the shared flags and counters go through
    /// Interlocked.
    /// </summary>
    internal static class KWServer
    {
        #region Private Member Variables

        /// <summary>
        /// Created once by Init and added to Globals.ShutdownWaitList. Every scheduled action and
        /// task runner is added here, and each in-flight server task is added before it runs and
        /// removed in a finally afterwards.
        /// </summary>
        private static ShutdownWaitList _shutdownWaitList = null;
        /// <summary>
        /// Callback bundle given to the wait list. All five callbacks are the ISW_ methods below,
        /// which report whether this class is busy, stop it, and give the minimum wait time.
        /// </summary>
        private static StaticShutdownWaitHelper _iswShutdownWaitHelper = null;

        /// <summary>
        /// Count of workers currently inside a guarded section. Each worker increments it on entry
        /// and decrements it in a finally, and any value above zero makes ISW_IsRunning report
        /// busy.
        /// </summary>
        private static long _isRunning = (long)0;

        /// <summary>
        /// These are the recurring actions created by Init. Each stays null when its feature is
        /// disabled or its interval is under one millisecond. A non-null value stops a later Init
        /// call from creating a duplicate.
        /// </summary>
        private static ShutdownScheduledAction _saStatsUpload = null;
        private static ShutdownScheduledAction _saAppLogUpload = null;
        private static ShutdownScheduledAction _saHeartbeat = null;
        /// <summary>
        /// Taken with Monitor.TryEnter, so a heartbeat started by a server command and one started
        /// by the timer never overlap; the second caller simply returns.
        /// </summary>
        private static readonly object _doHeartbeatLock = new object();
        private static ShutdownScheduledAction _saStandardEventPump = null;
        private static ShutdownScheduledAction _saUrgentEventPump = null;
        private static ShutdownScheduledAction _saContentUpdate = null;

        /// <summary>
        /// These runners exist only when server commands are enabled, which is why
        /// ServerCommandCallback checks _strScreenShot for null before using it.
        /// </summary>
        private static ServerCommandTaskRunner _strSvrCommand = null;

        private static ServerTaskRunner<SendScreenshotTask, bool> _strScreenShot = null;

        /// <summary>
        /// Limits how often errors from the watcher callback are logged. That callback can fire for
        /// every new event record, so a repeating fault would otherwise be logged each time.
        /// </summary>
        private static Log.SlidingThrottle _urgentEventMonitorThrottle = new Log.SlidingThrottle((byte)5, (ushort)2 * 60, LogType.Diag);
        /// <summary>
        /// Source of pass IDs for PumpUrgentEvents, which takes a fresh value per pass with
        /// Interlocked.Increment; DoHeartbeat also advances it. An entry already stamped with the
        /// current pass ID ends that pass, so requeued entries are not revisited in a loop.
        /// </summary>
        private static long _urgentEventPumpCounter = (long)0;
        /// <summary>
        /// Manual throttle for urgent upload errors. Log.Err records failures through it, and
        /// FailCount tells how many went unlogged. A successful send resets it and reports that
        /// count once.
        /// </summary>
        private static readonly Shared.Logging.Log.IThrottle _urgentEventPumpThrottle = new Shared.Logging.Log.ManualThrottle(1, (LogType)Utils.GetHighestTotalEnumValue<LogType>());
        /// <summary>
        /// Live watcher for urgent event records. While it exists and is enabled, ISW_IsRunning
        /// reports busy; ISW_Shutdown disables and disposes it.
        /// </summary>
        private static EventLogWatcher _elwUrgentEventMonitor = null;

        /// <summary>
        /// Nonzero once ISW_Shutdown runs, and read through ShouldShutdown. This class only ever
        /// sets it to true.
        /// </summary>
        private static long _shouldShutdown = (long)0;
        /// <summary>
        /// Minimum shutdown wait in seconds, returned by ISW_MinWaitTime. It is 10 normally and is
        /// raised to 900 (15*60) only while ClientStatsHelper.Init runs, so the wait list is told
        /// to allow far longer during that step.
        /// </summary>
        private static long _minShutdownWaitTime = (long)10;

        #endregion

        #region KWServer Initializing And Running

        /// <summary>
        /// Starts the background features enabled in settings. It counts itself in _isRunning for
        /// its whole run and checks ShouldShutdown between features, so a shutdown during setup
        /// stops any further creation. The optional handle is set in the finally whether Init
        /// completes, returns early for a non-Full license, or throws, so a caller blocked on it
        /// resumes.
        /// </summary>
        public static void Init(EventWaitHandle wait = null)
        {
            Interlocked.Increment(ref _isRunning);
            try
            {
                // Non-Full licenses get none of the server features; the finally still decrements
                // the counter and signals the handle.
                if (MachineSettings.Current.licenseInfo.model != MachineSettings.LicenseInfo.Model.Full)
                {
                    return;
                }
                // Both registrations are guarded by null checks, so calling Init again does not
                // add a second list or helper.
                if (_shutdownWaitList == null)
                {
                    _shutdownWaitList = new ShutdownWaitList();
                    Globals.ShutdownWaitList.Add(_shutdownWaitList);
                }

                if (_iswShutdownWaitHelper == null)
                {
                    _iswShutdownWaitHelper = new StaticShutdownWaitHelper(ISW_Description,
                                                                          ISW_IsRunning,
                                                                          ISW_Shutdown,
                                                                          ISW_MinWaitTime,
                                                                          ISW_Kill);
                    _shutdownWaitList.Add(_iswShutdownWaitHelper);
                }

                // Stats initialization runs if either kind of logging is enabled. The finally
                // restores the 10-second wait even if ClientStatsHelper.Init throws.
                if (Globals.Settings.kwServer.statsLogging.enabled || Globals.Settings.kwServer.appLogging.enabled)
                {
                    ClientStatsHelper.StatsEnabled = Globals.Settings.kwServer.statsLogging.enabled;
                    ClientStatsHelper.AppLogEnabled = Globals.Settings.kwServer.appLogging.enabled;
                    try
                    {
                        Interlocked.Exchange(ref _minShutdownWaitTime, (long)15 * 60);
                        ClientStatsHelper.Init();
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _minShutdownWaitTime, (long)10);
                    }
                }

                if (ShouldShutdown)
                {
                    return;
                }

                // Both the Bool flag and a Value of at least 1 ms are required, so a zero interval
                // leaves the upload unscheduled rather than running it back to back.
                if (_saStatsUpload == null && Globals.Settings.kwServer.statsLogging.enabled && Globals.Settings.kwServer.statsLogging.uploadInterval.Bool)
                {
                    TimeSpan ts = Globals.Settings.kwServer.statsLogging.uploadInterval.Value;
                    if (ts.TotalMilliseconds >= 1.0)
                    {
                        _saStatsUpload = ShutdownScheduledAction.DoInfinite(DoStatsUpload, Globals.Settings.kwServer.statsLogging.uploadInterval.Value);
                        _shutdownWaitList.Add(_saStatsUpload);
                    }
                }

                if (ShouldShutdown)
                {
                    return;
                }

                if (_saAppLogUpload == null && Globals.Settings.kwServer.appLogging.enabled && Globals.Settings.kwServer.appLogging.uploadInterval.Bool)
                {
                    TimeSpan ts = Globals.Settings.kwServer.appLogging.uploadInterval.Value;
                    if (ts.TotalMilliseconds >= 1.0)
                    {
                        _saAppLogUpload = ShutdownScheduledAction.DoInfinite(DoAppLogUpload, Globals.Settings.kwServer.appLogging.uploadInterval.Value);
                        _shutdownWaitList.Add(_saAppLogUpload);
                    }
                }

                if (ShouldShutdown)
                {
                    return;
                }

                if (_saHeartbeat == null && Globals.Settings.kwServer.heartbeats.heartbeatInterval.Bool)
                {
                    TimeSpan ts = Globals.Settings.kwServer.heartbeats.heartbeatInterval.Value;
                    if (ts.TotalMilliseconds >= 1.0)
                    {
                        // Heartbeats pass an extra 30-second TimeSpan ahead of the configured
                        // interval, a DoInfinite form that the two upload actions do not use.
                        _saHeartbeat = ShutdownScheduledAction.DoInfinite(DoHeartbeat, TimeSpan.FromSeconds(30), Globals.Settings.kwServer.heartbeats.heartbeatInterval.Value);
                        _shutdownWaitList.Add(_saHeartbeat);
                    }
                }

                if (ShouldShutdown)
                {
                    return;
                }

                // The standard event pump shares the heartbeat interval setting, with 60 seconds
                // as its leading argument, so event uploads follow the heartbeat cadence.
                if (_saStandardEventPump == null && Globals.Settings.kwServer.heartbeats.heartbeatInterval.Bool)
                {
                    TimeSpan ts = Globals.Settings.kwServer.heartbeats.heartbeatInterval.Value;
                    if (ts.TotalMilliseconds >= 1.0)
                    {
                        _saStandardEventPump = ShutdownScheduledAction.DoInfinite(PumpStandardEvents, TimeSpan.FromSeconds(60), Globals.Settings.kwServer.heartbeats.heartbeatInterval.Value);
                        _shutdownWaitList.Add(_saStandardEventPump);
                    }
                }

                if (ShouldShutdown)
                {
                    return;
                }

                if (_strSvrCommand == null && Globals.Settings.kwServer.serverCommands.enabled)
                {
                    // Command polling uses 15-second values for both timing arguments and routes
                    // each received command to ServerCommandCallback.
                    _strSvrCommand = new ServerCommandTaskRunner(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15), ServerCommandCallback);
                    _shutdownWaitList.Add(_strSvrCommand);
                }

                if (ShouldShutdown)
                {
                    return;
                }

                if (_strScreenShot == null && Globals.Settings.kwServer.serverCommands.enabled)
                {
                    // The screenshot runner takes quality and scale from settings. It does work
                    // only when ServerCommandCallback receives ScreenCapture.
                    _strScreenShot = new ServerTaskRunner<SendScreenshotTask, bool>(null, null, Globals.Settings.kwServer.serverCommands.screenShotQuality, Globals.Settings.kwServer.serverCommands.screenShotScale);
                    _shutdownWaitList.Add(_strScreenShot);
                }

                if (ShouldShutdown)
                {
                    return;
                }

                // Urgent monitoring needs at least one monitor whose action is
                // Immediate_Notification. The watcher is set up first so that its records fill the
                // queue, then a pump is scheduled every second to send them.
                if (_saUrgentEventPump == null && Globals.Settings.kwServer.heartbeats.heartbeatInterval.Bool && Globals.Settings.kwServer.heartbeats.eventLogMonitors != null && Globals.Settings.kwServer.heartbeats.eventLogMonitors.Count > 0)
                {
                    if (Globals.Settings.kwServer.heartbeats.eventLogMonitors.Count(delegate(EventLogMonitor elm)
                                                                                        {
                                                                                            return elm.matchAction == EventLogMonitor.EventLogFilterAction.Immediate_Notification;
                                                                                        }) > 0)
                    {
                        PrepareEventMonitor();
                        _saUrgentEventPump = ShutdownScheduledAction.DoInfinite(PumpUrgentEvents, TimeSpan.FromSeconds(1.0));
                        _shutdownWaitList.Add(_saUrgentEventPump);
                    }
                }

                if (ShouldShutdown)
                {
                    return;
                }

                // Content updates use a 1-minute leading argument plus the configured interval. An
                // interval below 1 ms leaves them off.
                if (_saContentUpdate == null && Globals.Settings.kwServer.contentUpdating.enabled)
                {
                    if (Globals.Settings.kwServer.contentUpdating.updateInterval.TotalMilliseconds >= 1.0)
                    {
                        _saContentUpdate = ShutdownScheduledAction.DoInfinite(DoContentUpdate, TimeSpan.FromMinutes(1), Globals.Settings.kwServer.contentUpdating.updateInterval);
                        _shutdownWaitList.Add(_saContentUpdate);
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _isRunning);
                if (wait != null)
                {
                    wait.Set();
                }
            }
        }

        /// <summary>
        /// Reports busy while any counted worker is inside its section or the urgent watcher is
        /// still enabled, so shutdown also waits for the watcher to be torn down.
        /// </summary>
        private static bool ISW_IsRunning()
        {
            if (Interlocked.Read(ref _isRunning) > 0)
            {
                return true;
            }
            if (_elwUrgentEventMonitor != null && _elwUrgentEventMonitor.Enabled == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stored as a long so that Interlocked.Read and Exchange give atomic, fenced access across
        /// timer, watcher and worker threads.
        /// </summary>
        private static bool ShouldShutdown
        {
            get
            {
                return Interlocked.Read(ref _shouldShutdown) == 0 ? false : true;
            }
            set
            {
                Interlocked.Exchange(ref _shouldShutdown, value ? (long)1 : (long)0);
            }
        }

        /// <summary>
        /// Sets the flag first so every loop stops at its next check, then removes the watcher so
        /// no new urgent events are queued. Tasks already running are not interrupted here; they
        /// end at their own ShouldShutdown checks.
        /// </summary>
        private static void ISW_Shutdown()
        {
            ShouldShutdown = true;
            if (_elwUrgentEventMonitor != null)
            {
                _elwUrgentEventMonitor.Enabled = false;
                _elwUrgentEventMonitor.Dispose();
                _elwUrgentEventMonitor = null;
            }
        }

        /// <summary>
        /// Converts the stored seconds; for example, 900 becomes 15 minutes while stats
        /// initialization runs.
        /// </summary>
        private static TimeSpan ISW_MinWaitTime()
        {
            return TimeSpan.FromSeconds(Interlocked.Read(ref _minShutdownWaitTime));
        }

        /// <summary>
        /// A forced kill does the same work as a normal shutdown: it sets the flag and drops the
        /// watcher.
        /// </summary>
        private static void ISW_Kill()
        {
            ISW_Shutdown();
        }

        private static string ISW_Description()
        {
            return typeof(KWServer).Name;
        }
        #endregion

        #region Normal KWServer Communications

        /// <summary>
        /// Runs the session-end uploads on background threads so the caller returns at once, and
        /// these threads do not keep the process alive. If a scheduled upload already holds the
        /// named lock, the new thread returns without uploading.
        /// </summary>
        public static void OnSessionEnd()
        {
            if (MachineSettings.Current.licenseInfo.model != MachineSettings.LicenseInfo.Model.Full)
            {
                return;
            }
            if (Globals.Settings.kwServer.statsLogging.enabled && Globals.Settings.kwServer.statsLogging.uploadOnSessionEnd)
            {
                Thread thd = new Thread(new ThreadStart(DoStatsUpload));
                thd.IsBackground = true;
                thd.Start();
            }
            if (Globals.Settings.kwServer.appLogging.enabled && Globals.Settings.kwServer.appLogging.uploadOnSessionEnd)
            {
                Thread thd = new Thread(new ThreadStart(DoAppLogUpload));
                thd.IsBackground = true;
                thd.Start();
            }
        }

        /// <summary>
        /// Drains the local stats store: whole sessions first, then orphaned pages. Each item is
        /// uploaded by a blocking task and deleted locally only after the server reports success.
        /// Any failure throws out of both loops into the single catch, so the remaining items stay
        /// stored for the next run and the failure is logged once. The named lock makes a second
        /// caller return at once instead of sending the same items.
        /// </summary>
        internal static void DoStatsUpload()
        {
            Interlocked.Increment(ref _isRunning);
            CrossProcessLock cpLock = null;            
            try
            {
                bool gotIt = CrossProcessLock.TryEnterLock(typeof(KWServer).FullName + ".DoStatsUpload", out cpLock);
                if (gotIt == false)
                {
                    return;
                }

                ClientStatsSession stsSess;
                // The loop ends when GetFirstStatsSession returns null or shutdown is requested.
                // Each success deletes the item, so the next call returns a different session.
                for (int i = 0; ShouldShutdown == false && (stsSess = ClientStatsHelper.GetFirstStatsSession()) != null; ++i)
                {
                    SendStatsSessionTask task = new SendStatsSessionTask(stsSess);
                    _shutdownWaitList.Add(task);
                    try
                    {
                        task.ExecuteAsync();
                        // ExecuteAsync starts the task and WaitOne blocks this thread until it
                        // finishes, which makes the upload synchronous. A null result or Success
                        // false becomes an exception, so the session is never deleted after a
                        // failed send.
                        task.WaitHandle.WaitOne();
                        if (task.TaskResult == null)
                        {
                            throw new Exception("Stats session upload returned invalid result.");
                        }
                        else if (task.TaskResult.Success == false)
                        {
                            if (task.TaskResult.Exception == null)
                            {
                                throw new Exception("Stats session upload failed for unknown reason.");
                            }
                            else
                            {
                                throw new Exception("Stats session upload failed.", task.TaskResult.Exception);
                            }
                        }
                    }
                    finally
                    {
                        _shutdownWaitList.Remove(task);
                        task.Dispose();
                    }

                    // Deletion comes only after a successful upload, so a crash between the two
                    // resends the session rather than losing it.
                    ClientStatsHelper.DeleteSession(stsSess);
                    // The counter resets at 100 and the thread yields, so a long backlog gives
                    // other threads a turn roughly every hundred uploads.
                    if (i >= 100)
                    {
                        i = 0;
                        Thread.Yield();
                    }
                }//for
                ClientStatsPage stsPage;
                // Orphaned pages are sent one by one after the sessions, under the same
                // upload-then-delete rule.
                for (int i = 0; ShouldShutdown == false && (stsPage = ClientStatsHelper.GetFirstOrphanedPage()) != null; ++i)
                {
                    SendStatsPageTask task = new SendStatsPageTask(stsPage);
                    _shutdownWaitList.Add(task);
                    try
                    {
                        task.ExecuteAsync();
                        task.WaitHandle.WaitOne();
                        if (task.TaskResult == null)
                        {
                            throw new Exception("Stats page upload returned invalid result.");
                        }
                        else if (task.TaskResult.Success == false)
                        {
                            if (task.TaskResult.Exception == null)
                            {
                                throw new Exception("Stats page upload failed for unknown reason.");
                            }
                            else
                            {
                                throw new Exception("Stats page upload failed.", task.TaskResult.Exception);
                            }
                        }
                    }
                    finally
                    {
                        _shutdownWaitList.Remove(task);
                        task.Dispose();
                    }

                    ClientStatsHelper.DeletePage(stsPage);
                    if (i >= 100)
                    {
                        i = 0;
                        Thread.Yield();
                    }
                }//for
            }
            catch (Exception ex)
            {
                Log.Err("Stats upload failed with the following error:\r\n\r\n" + ex.ToString());
            }
            finally
            {
                // Errors from disposing the lock are swallowed so that the _isRunning decrement
                // after it still runs.
                if (cpLock != null)
                {
                    try
                    {
                        cpLock.Dispose();
                    }
                    catch (Exception) { }
                    cpLock = null;
                }
                Interlocked.Decrement(ref _isRunning);
            }
        }

        /// <summary>
        /// Uses the same drain pattern as DoStatsUpload for app logs: master entries first, then
        /// orphaned log data. It has its own lock name, so stats and app-log uploads can run at the
        /// same time.
        /// </summary>
        internal static void DoAppLogUpload()
        {
            Interlocked.Increment(ref _isRunning);
            CrossProcessLock cpLock = null;
            try
            {
                bool gotIt = CrossProcessLock.TryEnterLock(typeof(KWServer).FullName + ".DoAppLogUpload", out cpLock);
                if (gotIt == false)
                {
                    return;
                }

                AppLogEntry appLogEntry;
                for (int i = 0; ShouldShutdown == false && (appLogEntry = ClientStatsHelper.GetFirstAppLogEntry()) != null; ++i)
                {
                    SendAppLogMasterTask task = new SendAppLogMasterTask(appLogEntry);
                    _shutdownWaitList.Add(task);
                    try
                    {
                        task.ExecuteAsync();
                        task.WaitHandle.WaitOne();
                        if (task.TaskResult == null)
                        {
                            throw new Exception("App log entry upload returned invalid result.");
                        }
                        else if (task.TaskResult.Success == false)
                        {
                            if (task.TaskResult.Exception == null)
                            {
                                throw new Exception("App log entry upload failed for unknown reason.");
                            }
                            else
                            {
                                throw new Exception("App log entry upload failed.", task.TaskResult.Exception);
                            }
                        }
                    }
                    finally
                    {
                        _shutdownWaitList.Remove(task);
                        task.Dispose();
                    }

                    ClientStatsHelper.DeleteAppLogEntry(appLogEntry);
                    if (i >= 100)
                    {
                        i = 0;
                        Thread.Yield();
                    }
                }//for
                AppLogData appLogData;
                for (int i = 0; ShouldShutdown == false && (appLogData = ClientStatsHelper.GetFirstOrphanedAppLogData()) != null; ++i)
                {
                    SendAppLogDataTask task = new SendAppLogDataTask(appLogData);
                    _shutdownWaitList.Add(task);
                    try
                    {
                        task.ExecuteAsync();
                        task.WaitHandle.WaitOne();
                        if (task.TaskResult == null)
                        {
                            throw new Exception("App log data upload returned invalid result.");
                        }
                        else if (task.TaskResult.Success == false)
                        {
                            if (task.TaskResult.Exception == null)
                            {
                                throw new Exception("App log data upload failed for unknown reason.");
                            }
                            else
                            {
                                throw new Exception("App log data upload failed.", task.TaskResult.Exception);
                            }
                        }
                    }
                    finally
                    {
                        _shutdownWaitList.Remove(task);
                        task.Dispose();
                    }

                    ClientStatsHelper.DeleteAppLogData(appLogData);
                    if (i >= 100)
                    {
                        i = 0;
                        Thread.Yield();
                    }
                }//for
            }
            catch (Exception ex)
            {
                Log.Err("App log upload failed with the following error:\r\n\r\n" + ex.ToString());
            }
            finally
            {
                if (cpLock != null)
                {
                    try
                    {
                        cpLock.Dispose();
                    }
                    catch (Exception) { }
                    cpLock = null;
                }
                Interlocked.Decrement(ref _isRunning);
            }
        }

        /// <summary>
        /// Sends one heartbeat with the current status of each configured device. ShouldShutdown is
        /// checked on both sides of CancelQueuedHeartbeat, so a shutdown requested during that call
        /// skips the send. Failures are logged and never thrown, because the callers are timer and
        /// command threads.
        /// </summary>
        internal static void DoHeartbeat()
        {
            if (Monitor.TryEnter(_doHeartbeatLock) == false)
            {
                return;
            }
            try
            {
                if (ShouldShutdown)
                {
                    return;
                }
                KioDevice.CancelQueuedHeartbeat(); //In case we're responding to a server command.
                if (ShouldShutdown)
                {
                    return;
                }

                // Advances the same counter that PumpUrgentEvents draws its pass IDs from.
                Interlocked.Increment(ref _urgentEventPumpCounter);
                Interlocked.Increment(ref _isRunning);
                HeartbeatTask task = null;
                try
                {
                    task = new HeartbeatTask();
                    _shutdownWaitList.Add(task);
                    if (Globals.Devices != null && Globals.Devices.Length > 0)
                    {
                        task.MonitoredDevices = new List<HeartbeatTask.MonitoredDeviceData>();
                        HeartbeatTask.MonitoredDeviceData monDevInfo;
                        foreach (KioDevice dev in Globals.Devices)
                        {
                            monDevInfo = new HeartbeatTask.MonitoredDeviceData();
                            // A device whose Name is blank is reported under its device type name
                            // instead.
                            monDevInfo.Name = (!string.IsNullOrWhiteSpace(dev.Name) ? dev.Name : dev.Setts.deviceTypeName);
                            monDevInfo.Status = dev.GetStatus();
                            task.MonitoredDevices.Add(monDevInfo);
                        }
                    }

                    task.ExecuteAsync();
                    task.WaitHandle.WaitOne();

                    if (task.TaskResult == null)
                    {
                        throw new Exception("Invalid task result returned.");
                    }
                    else if (task.TaskResult.Success == false)
                    {
                        if (task.TaskResult.Exception == null)
                        {
                            throw new Exception("Task failed for unknown reason.");
                        }
                        else
                        {
                            // The task's own exception is rethrown and lands in the catch below,
                            // which logs it with the heartbeat prefix.
                            throw task.TaskResult.Exception;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Err("Heartbeat failed:\r\n\r\n" + ex.ToString());
                }
                finally
                {
                    // The task is non-null only once constructed, so a constructor failure skips
                    // disposal. Dispose errors are swallowed so that the task still leaves the
                    // wait list.
                    if (task != null)
                    {
                        try
                        {
                            task.Dispose();
                        }
                        catch (Exception) { }
                        _shutdownWaitList.Remove(task);
                    }
                    Interlocked.Decrement(ref _isRunning);
                }
            }
            finally
            {
                Monitor.Exit(_doHeartbeatLock);
            }
        }

        /// <summary>
        /// Builds one structured XML event query that covers every monitor that should be read.
        /// Filter_Out_If_Matching monitors and those with blank log names are skipped, and with
        /// urgentOnly set only Immediate_Notification monitors count. Each remaining monitor
        /// becomes one Select on its log listing its levels and an optional age limit, and
        /// identical Select strings collapse in the HashSet. Returns null when no Select remains;
        /// exclusions take effect later, when records are rechecked against all monitors.
        /// </summary>
        private static EventLogQuery PrepareEventQuery(bool urgentOnly = false)
        {
            HashSet<string> matchSets = new HashSet<string>();

            if (Globals.Settings.kwServer.heartbeats.eventLogMonitors == null)
            {
                // A missing collection is replaced in the settings with an empty one, so both this
                // loop and the later record checks receive a list rather than null.
                Globals.Settings.kwServer.heartbeats.eventLogMonitors = new KWObservableCollection<EventLogMonitor>();
            }

            List<string> entryTypes;
            string maxAgeCond;
            string queryStr;
            foreach (EventLogMonitor elm in Globals.Settings.kwServer.heartbeats.eventLogMonitors)
            {
                if (elm.matchAction == EventLogMonitor.EventLogFilterAction.Filter_Out_If_Matching)
                {
                    continue;
                }
                if (urgentOnly && elm.matchAction != EventLogMonitor.EventLogFilterAction.Immediate_Notification)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(elm.logName))
                {
                    continue;
                }

                entryTypes = new List<string>(3);
                // Levels use the standard numeric values: Error 2, Warning 3, Informational 4.
                // When the entryTypes option is unset, all three levels are included; otherwise
                // only the ticked ones are. A monitor with the option set but nothing ticked
                // yields no levels and is skipped.
                if (!elm.entryTypes.Bool || elm.entryTypes.Value.error) { entryTypes.Add(@"Level=" + (byte)StandardEventLevel.Error); }
                if (!elm.entryTypes.Bool || elm.entryTypes.Value.warning) { entryTypes.Add(@"Level=" + (byte)StandardEventLevel.Warning); }
                if (!elm.entryTypes.Bool || elm.entryTypes.Value.information) { entryTypes.Add(@"Level=" + (byte)StandardEventLevel.Informational); }
                if (entryTypes.Count < 1)
                {
                    continue;
                }

                maxAgeCond = null;
                if (elm.entryMaxAge.Bool)
                {
                    // The age limit is in milliseconds to match timediff. The less-than sign is
                    // written as &lt; because the query is XML. A 1-hour limit gives
                    // TimeCreated[timediff(@SystemTime)&lt;3600000].
                    maxAgeCond = string.Format(@" and TimeCreated[timediff(@SystemTime)&lt;{0}]", (long)Math.Round(elm.entryMaxAge.Value.TotalMilliseconds, 0));
                }

                // Example: log Application with errors and warnings and no age limit gives <Select
                // Path="Application">*[System[(Level=2 or Level=3)]]</Select>; a null maxAgeCond
                // formats as nothing.
                queryStr = string.Format(@"<Select Path=""{0}"">*[System[({1}){2}]]</Select>", elm.logName, string.Join(" or ", entryTypes), maxAgeCond);
                matchSets.Add(queryStr);
            }//foreach

            if (matchSets.Count < 1)
            {
                return null;
            }

            // All Selects share one Query, so records from every monitored log come back in a
            // single stream. TolerateQueryErrors lets the query run even when part of it fails,
            // instead of failing as a whole.
            string fullQuery = string.Format(@"<QueryList><Query Id=""0"">{0}</Query></QueryList>", string.Join((string)null, matchSets));
            return new EventLogQuery(null, PathType.LogName, fullQuery) { TolerateQueryErrors = true };
        }
        #endregion

        #region Urgent Event Notification and Upload

        /// <summary>
        /// Starts a watcher on the urgent-only query; its callback queues matching records for
        /// PumpUrgentEvents. Any failure is logged, and a partly built watcher is disabled and
        /// dropped, which leaves urgent monitoring off while Init still schedules the pump.
        /// </summary>
        private static void PrepareEventMonitor()
        {
            try
            {
                EventLogQuery urgentEventQuery = PrepareEventQuery(true);
                if (urgentEventQuery == null)
                {
                    return;
                }

                EventLogWatcher logWatcher = new EventLogWatcher(urgentEventQuery);
                logWatcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(logWatcher_EventRecordWritten);
                // The field is assigned before Enabled is set, so if enabling throws, the catch
                // finds the watcher and disposes it.
                _elwUrgentEventMonitor = logWatcher;
                logWatcher.Enabled = true;
            }
            catch (Exception ex)
            {
                Log.Err("Failed to initialize urgent event log monitoring.  Urgent event monitoring will be disabled.\r\n\r\n" + ex.ToString());
                if (_elwUrgentEventMonitor != null)
                {
                    try
                    {
                        _elwUrgentEventMonitor.Enabled = false;
                    }
                    catch (Exception) { }
                    try
                    {
                        _elwUrgentEventMonitor.Dispose();
                    }
                    catch (Exception) { }
                    _elwUrgentEventMonitor = null;
                }
            }
        }

        /// <summary>
        /// Runs on the watcher's thread for each new record. The record is rechecked against the
        /// full monitor list because the urgent query cannot express exclusions, and only a final
        /// Immediate_Notification verdict queues it. Sending happens later in PumpUrgentEvents, so
        /// this handler makes no server call.
        /// </summary>
        private static void logWatcher_EventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            Interlocked.Increment(ref _isRunning);
            try
            {
                EventRecord rec = e.EventRecord;
                EventLogMonitor.EventLogFilterAction? filterAction = Utils.CheckEventLogRecord(Globals.Settings.kwServer.heartbeats.eventLogMonitors, e.EventRecord);
                if (filterAction.HasValue == false || filterAction.Value != EventLogMonitor.EventLogFilterAction.Immediate_Notification)
                {
                    return;
                }
                    
                SendEventLogTask.EventLogEntry eventLog = SendEventLogTask.EventLogEntry.FromEventRecord(rec, true);
                if (eventLog == null)
                {
                    return;
                }

                // This queue is shared with PumpUrgentEvents, which peeks, dequeues and
                // re-enqueues entries on it.
                Globals.ServiceCommHelper.EnqueueUrgentEventLog(eventLog);
            }
            catch (Exception ex)
            {
                Log.Err("Error while processing urgent event log notification.\r\n\r\n" + ex.ToString(), _urgentEventMonitorThrottle);
            }
            finally
            {
                Interlocked.Decrement(ref _isRunning);
            }
        }

        /// <summary>
        /// Scheduled by Init every second; sends queued urgent entries one at a time. Each pass
        /// takes a new pass ID and stamps every entry it touches. The pass stops when the head of
        /// the queue already carries that ID, meaning it has come round to entries it requeued.
        /// Failed entries are requeued with exponential backoff and dropped after ten attempts.
        /// </summary>
        private static void PumpUrgentEvents()
        {
            CrossProcessLock cpLock = null;
            try
            {
                bool gotIt = CrossProcessLock.TryEnterLock(typeof(KWServer).FullName + ".PumpUrgentEvents", out cpLock);
                if (gotIt == false)
                {
                    return;
                }

                if (ShouldShutdown)
                {
                    return;
                }

                long pumpId = Interlocked.Increment(ref _urgentEventPumpCounter);
                Interlocked.Increment(ref _isRunning);
                int count = 0;
                try
                {
                    SendEventLogTask.EventLogEntry entry;

                    // Peeking first lets an entry stamped in this pass end the loop while staying
                    // queued; only an unstamped head is dequeued and worked on.
                    while (ShouldShutdown == false && Globals.ServiceCommHelper.TryPeekUrgentEventLog(out entry) && Interlocked.Read(ref entry.LastPumpId) != pumpId && Globals.ServiceCommHelper.TryDequeueUrgentEventLog(out entry))
                    {
                        ++count;

                        Interlocked.Exchange(ref entry.LastPumpId, pumpId);
                        // Entries still in backoff go back to the tail untouched.
                        // NextSendAttemptMillis is measured in process-uptime milliseconds, the
                        // same clock used to set it.
                        if (entry.SendAttempts > 0 && Shared.Globals.GetProcUptimeMs() < entry.NextSendAttemptMillis)
                        {
                            //It failed last time.  Skip it for this pass.
                            Globals.ServiceCommHelper.EnqueueUrgentEventLog(entry);
                            if (count >= 100)
                            {
                                count = 0;
                                Thread.Yield();
                            }
                            continue;
                        }

                        try
                        {
                            SendEventLogEntry(entry);
                            // FailCount holds how many failures the throttle suppressed. Reading
                            // it before Reset lets a single info line report the recovery.
                            long oldFails = _urgentEventPumpThrottle.FailCount;
                            _urgentEventPumpThrottle.Reset();
                            if (oldFails > 0)
                            {
                                Log.Info("Urgent event uploading succeeded after " + oldFails + " unlogged failures.", _urgentEventPumpThrottle);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Err("Urgent event log upload failed:\r\n\r\n" + ex.ToString(), _urgentEventPumpThrottle);

                            ++entry.SendAttempts;
                            if (entry.SendAttempts < 10)
                            {
                                // Backoff is 2^attempts seconds, clamped to between 10 s and 5
                                // min. Attempt 1 gives 2 s, raised to 10 s; attempt 4 gives 16 s;
                                // attempt 9 gives 512 s, capped at 300 s. Once SendAttempts
                                // reaches 10 the entry is not requeued, so it is dropped.
                                entry.NextSendAttemptMillis = Shared.Globals.GetProcUptimeMs() + Math.Min(5 * 60 * 1000, Math.Max(10 * 1000, (long)Math.Pow(2, entry.SendAttempts) * 1000));
                                Globals.ServiceCommHelper.EnqueueUrgentEventLog(entry);
                            }
                        }

                        if (count >= 100)
                        {
                            count = 0;
                            Thread.Yield();
                        }
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref _isRunning);
                }
            }
            finally
            {
                if (cpLock != null)
                {
                    try
                    {
                        cpLock.Dispose();
                    }
                    catch (Exception) { }
                    cpLock = null;
                }
            }
        }

        /// <summary>
        /// Reads every record matching the full query from the stored bookmark onward and sends
        /// those the monitors keep. The bookmark moves only past records that were sent or judged
        /// irrelevant. On the first send failure the loop breaks, so the next run resumes at the
        /// unsent record. The marker is saved to disk every thousand records and again at the end.
        /// </summary>
        private static void PumpStandardEvents()
        {
            CrossProcessLock cpLock = null;
            try
            {
                bool gotIt = CrossProcessLock.TryEnterLock(typeof(KWServer).FullName + ".PumpStandardEvents", out cpLock);
                if (gotIt == false)
                {
                    return;
                }

                if (ShouldShutdown)
                {
                    return;
                }
                Interlocked.Increment(ref _isRunning);
                try
                {
                    // The reader below starts after eventUploadMarker, so the marker is reloaded
                    // before the query runs.
                    MachineSettings.Current.ReloadEventUploadMarker();
                    int count = 0;
                    EventLogQuery eventsQuery = PrepareEventQuery();
                    if (eventsQuery == null)
                    {
                        return;
                    }
                    EventLogReader logReader = new EventLogReader(eventsQuery, MachineSettings.Current.eventUploadMarker);
                    
                    for (EventRecord eventRecord = logReader.ReadEvent(); ShouldShutdown == false && eventRecord != null; eventRecord = logReader.ReadEvent())
                    {
                        try
                        {
                            ++count;
                            EventLogMonitor.EventLogFilterAction? action = Utils.CheckEventLogRecord(Globals.Settings.kwServer.heartbeats.eventLogMonitors, eventRecord);
                            // No verdict, or an exclusion verdict, means the record is not sent,
                            // but the bookmark still advances past it.
                            if (action.HasValue == false || action.Value == EventLogMonitor.EventLogFilterAction.Filter_Out_If_Matching)
                            {
                                MachineSettings.Current.eventUploadMarker = eventRecord.Bookmark;
                                continue; //Not a record we need to worry about.
                            }

                            // The flag passed is true for Immediate_Notification verdicts, the
                            // same value the urgent watcher always passes.
                            SendEventLogTask.EventLogEntry eventLog = SendEventLogTask.EventLogEntry.FromEventRecord(eventRecord, action.Value == EventLogMonitor.EventLogFilterAction.Immediate_Notification);
                            // A record that yields no entry is skipped without moving the
                            // bookmark; the next record that succeeds moves it past.
                            if (eventLog == null)
                            {
                                continue;
                            }

                            SendEventLogEntry(eventLog);
                            MachineSettings.Current.eventUploadMarker = eventRecord.Bookmark;
                        }
                        catch (Exception ex)
                        {
                            // The loop breaks rather than continues: the bookmark still points
                            // before this record, and stopping here keeps later records from
                            // moving it past an unsent one.
                            Log.Err("Event log upload failed:\r\n\r\n" + ex.ToString());
                            break;
                        }
                        finally
                        {
                            // This runs in the finally, so every record counts toward the
                            // thousand, including skipped and failed ones. Saving here keeps
                            // progress if the process dies partway through a long run.
                            if (count >= 1000)
                            {
                                count = 0;
                                MachineSettings.Current.ToDisk();
                                Thread.Yield();
                            }
                        }
                    }//for
                }
                finally
                {
                    // Saved on every exit path, including the early return when there is no query,
                    // so the last advanced bookmark is written out.
                    MachineSettings.Current.ToDisk();
                    Interlocked.Decrement(ref _isRunning);
                }
            }
            finally
            {
                if (cpLock != null)
                {
                    try
                    {
                        cpLock.Dispose();
                    }
                    catch (Exception) { }
                    cpLock = null;
                }
            }
        }

        /// <summary>
        /// Blocking upload of one entry. Any failure is thrown to the caller, which then requeues
        /// the entry (urgent pump) or stops reading (standard pump).
        /// </summary>
        private static void SendEventLogEntry(SendEventLogTask.EventLogEntry entry)
        {
            SendEventLogTask task = null;
            try
            {
                task = new SendEventLogTask(entry);
                _shutdownWaitList.Add(task);
                task.ExecuteAsync();
                task.WaitHandle.WaitOne();
                if (task.TaskResult == null)
                {
                    throw new Exception("Invalid task result returned.");
                }
                else if (task.TaskResult.Success == false)
                {
                    if (task.TaskResult.Exception == null)
                    {
                        throw new Exception("Task failed for unknown reason.");
                    }
                    else
                    {
                        throw task.TaskResult.Exception;
                    }
                }
            }
            finally
            {
                if (task != null)
                {
                    try
                    {
                        task.Dispose();
                    }
                    catch (Exception) { }
                    _shutdownWaitList.Remove(task);
                }
            }
        }
        #endregion

        #region Server Commands

        /// <summary>
        /// Acts on one command from the command runner. Heartbeat and content update start on their
        /// own background threads so that the callback returns at once; the screenshot runs inline.
        /// Errors are logged with the command name and not rethrown. Commands not listed in the
        /// switch do nothing.
        /// </summary>
        private static void ServerCommandCallback(ServerCommands cmd)
        {
            try
            {
                if (ShouldShutdown)
                {
                    return;
                }

                switch (cmd)
                {
                    case ServerCommands.SendHeartbeat:
                        Log.Info("Sending heartbeat to KioWare Server for server command.");
                        Thread thd;
                        thd = new Thread(DoHeartbeat);
                        thd.IsBackground = true;
                        thd.Start();
                        break;

                    case ServerCommands.ScreenCapture:
                        if (_strScreenShot != null)
                        {
                            Log.Info("Sending kiosk screenshot to KioWare Server.");
                            _strScreenShot.DoWork();
                        }
                        break;

                    case ServerCommands.PerformUpdate:
                        Log.Info("Performing content update for server command.");
                        Thread thd2;
                        thd2 = new Thread(DoContentUpdate);
                        thd2.IsBackground = true;
                        thd2.Start();
                        break;

                    case ServerCommands.KioWareRestart:
                    case ServerCommands.KioWareHardRestart:
                        // The restart is scheduled with zero delay on the main-thread sync object,
                        // so the exit runs on the main thread rather than on this callback thread.
                        ActionScheduler.DoOnce(delegate()
                        {
                            Log.Warn("Restarting KioWare for server command.");
                            KioApp.RestartAfterExit = true;
                            KioApp.Exit(false);
                        }, TimeSpan.Zero, Shared.Globals.MainThreadSyncObject);
                        break;

                    case ServerCommands.KillKioWare:
                        Log.Warn("Killing KioWare for server command.");
                        // Ends this process and its child processes at once, passing 1, without
                        // any of the exit steps that the restart path goes through.
                        OS_Win.TerminateProcessTree(Process.GetCurrentProcess(), 1);
                        break;

                    case ServerCommands.RebootKiosk:
                        Log.Warn("Rebooting kiosks for server command.");
                        // The reboot is requested before the exit message is posted, so the app
                        // shuts down while Windows restarts.
                        OS_Win.RebootWindows(true);
                        KioApp.PostExitMsg();
                        break;

                    case ServerCommands.KillAndReboot:
                        Log.Warn("Killing KioWare and rebooting kiosk for server command.");
                        // Order: request the reboot, tell the service helper to exit (ignoring any
                        // error so that the kill still happens), then terminate the process tree.
                        OS_Win.RebootWindows(true);
                        try
                        {
                            Globals.ServiceCommHelper.ExitInstance();
                        }
                        catch (Exception) { }
                        OS_Win.TerminateProcessTree(Process.GetCurrentProcess(), 1);
                        break;
                }

            }
            catch (Exception ex)
            {
                Log.Err(string.Format("Failed to execute server command '{0}'.\r\n\r\n{1}", cmd, ex));
            }
        }
        #endregion

        #region Content Updating

        /// <summary>
        /// States are listed in the order DoContentUpdate enters them. Its finally sets Idle again
        /// whether the update finished, failed or was cancelled.
        /// </summary>
        internal enum ContentUpdateStates : int
        {
            Idle,               //No content update is active.
            GetFileList,        //Getting the files to update from the server.
            DownloadFiles,      //Downloading required files from the server.
            WaitForUserIdle,    //Waiting for the kiosked user to not be doing something that would be annoying to stop.
            DeleteFiles,        //Delete the files that are no longer needed.
            CopyFiles,          //Copy the updated files from the local drive into position.
            MergeFiles,         //Merge registry files needed by the updated content.
            RegisterFiles,      //Register dlls/etc. needed by the updated content.
            ExecuteFiles,       //Execute any other file for the content updated (like setup.exe for game content).
            ServiceExecuteFiles,//Executed files that need to run in the system context.
            CleanupTemp,        //Cleanup temporary folders used for production.
            CallUpdateComplete, //Notify the server that we're done if everything seems to have worked.
        }

        /// <summary>
        /// Progress snapshot of the running content update, written by DoContentUpdate and
        /// DownloadUpdateFile. The fields are plain statics with no locking, so readers on other
        /// threads may see values mid-update. BytesToDownload and BytesToCopy use -1 to mean the
        /// total is unknown because some file had no size.
        /// </summary>
        internal static class ContentUpdateStatus
        {
            public static ContentUpdateStates State = ContentUpdateStates.Idle;
            public static UpdateFile CurrentFile = null;
            public static int FilesToDownload = 0;
            public static int FilesDownloaded = 0;
            public static int FilesToDelete = 0;
            public static int FilesDeleted = 0;
            public static int FilesToCopy = 0;
            public static int FilesCopied = 0;
            public static int FilesToMerge = 0;
            public static int FilesMerged = 0;
            public static int FilesToRegister = 0;
            public static int FilesRegistered = 0;
            public static int FilesToExecute = 0;
            public static int FilesExecuted = 0;
            public static int FilesToSvcExecute = 0;
            public static int FilesSvcExecuted = 0;
            public static long BytesToDownload = 0;
            public static long BytesDownloaded = 0;
            public static long BytesToCopy = 0;
            public static long BytesCopied = 0;

            /// <summary>
            /// True from the moment DoContentUpdate sets GetFileList until its finally sets Idle.
            /// </summary>
            public static bool Active
            {
                get
                {
                    return (State != ContentUpdateStates.Idle);
                }
            }

            /// <summary>
            /// Called at the start of each update so that counters from a previous run do not carry
            /// over.
            /// </summary>
            public static void Reset()
            {
                State = ContentUpdateStates.Idle;
                CurrentFile = null;
                FilesToDownload = 0;
                FilesDownloaded = 0;
                FilesToDelete = 0;
                FilesDeleted = 0;
                FilesToCopy = 0;
                FilesCopied = 0;
                FilesToMerge = 0;
                FilesMerged = 0;
                FilesToRegister = 0;
                FilesRegistered = 0;
                FilesToExecute = 0;
                FilesExecuted = 0;
                FilesToSvcExecute = 0;
                FilesSvcExecuted = 0;
                BytesToDownload = 0;
                BytesDownloaded = 0;
                BytesToCopy = 0;
                BytesCopied = 0;
            }
        }
        #endregion

        #region Content Updating

        /// <summary>
        /// Runs one full content update. It fetches the file list, downloads every file to temp
        /// with retries, and waits until the app enters content update mode. It then deletes,
        /// copies or unzips files into place, runs merge, register, execute and service-execute
        /// commands, cleans the temp folder and notifies the server. Download or copy failures end
        /// the update after logging; delete and command failures are logged and the update
        /// continues. Once update mode has been entered, any exit restarts the app unless it is
        /// already exiting or shutdown was requested.
        /// </summary>
        internal static void DoContentUpdate()
        {
            CrossProcessLock cpLock = null;
            try
            {
                bool gotIt = CrossProcessLock.TryEnterLock(typeof(KWServer).FullName + ".DoContentUpdate", out cpLock);
                if (gotIt == false)
                {
                    return;
                }

                if (ShouldShutdown)
                {
                    return;
                }

                // Becomes true only after content update mode is entered. The finally uses it to
                // decide whether to restart the app, since files may have changed by then.
                bool restartRequested = false;
                Interlocked.Increment(ref _isRunning);
                // Reset and set to GetFileList before the try, so Active turns true here and the
                // finally returns it to Idle.
                ContentUpdateStatus.Reset();
                ContentUpdateStatus.State = ContentUpdateStates.GetFileList;
                try
                {
                    string updateRoot = Globals.Settings.kwServer.contentUpdating.updateRoot;
                    string tempFolder = Shared.Globals.ContentUpdateTempDirectory;

                    UpdateFileList fileList = GetContentUpdateList(updateRoot);
                    // A null or empty list means there is nothing to update; the return still goes
                    // through the finally.
                    if (fileList == null || fileList.Count == 0)
                    {
                        return;
                    }

                    if (ShouldShutdown)
                    {
                        return;
                    }

                    // Totals are computed up front for progress. A file counts toward downloads or
                    // copies unless it is already marked done. If any file lacks a Size,
                    // BytesToDownload becomes -1 and stays there, because later files only add
                    // while it is above -1. Example: sizes 100, null, 50 give 100, then -1, then
                    // -1.
                    foreach (UpdateFile file in fileList)
                    {
                        if (file.DownloadSucceeded == false)
                        {
                            ++ContentUpdateStatus.FilesToDownload;
                        }
                        if (file.CopySucceeded == false)
                        {
                            ++ContentUpdateStatus.FilesToCopy;
                        }
                        if (file.Size != null && ContentUpdateStatus.BytesToDownload > -1)
                        {
                            ContentUpdateStatus.BytesToDownload += (long)file.Size;
                        }
                        else
                        {
                            ContentUpdateStatus.BytesToDownload = (long)-1;
                        }

                        // Copy and Unzip add nothing here; an archive's copy count is fixed once
                        // it has been downloaded and opened.
                        switch (file.Command)
                        {
                            case UpdateCommands.Copy:
                                break;
                            case UpdateCommands.Merge:
                                ++ContentUpdateStatus.FilesToMerge;
                                break;
                            case UpdateCommands.Register:
                                ++ContentUpdateStatus.FilesToRegister;
                                break;
                            case UpdateCommands.Execute:
                                ++ContentUpdateStatus.FilesToExecute;
                                break;
                            case UpdateCommands.ServiceExecute:
                                ++ContentUpdateStatus.FilesToSvcExecute;
                                break;
                            case UpdateCommands.Delete:
                                ++ContentUpdateStatus.FilesToDelete;
                                break;
                            case UpdateCommands.Unzip:
                                break;
                        }//switch
                    }//foreach

                    ContentUpdateStatus.State = ContentUpdateStates.DownloadFiles;
                    // Runs up to maxDownloadAttempts passes, and each pass retries only files not
                    // yet downloaded, because the Where filter is re-evaluated when the foreach
                    // starts. With a setting of 0 or less no pass runs, every pending file counts
                    // as missing below, and the update ends.
                    for (int i = Globals.Settings.kwServer.contentUpdating.maxDownloadAttempts; i > 0; --i)
                    {
                        IEnumerable<UpdateFile> files = fileList.Where(delegate(UpdateFile file)
                        {
                            return (file.DownloadSucceeded == false);
                        });
                        bool failures = false;
                        foreach (UpdateFile file in files)
                        {
                            ContentUpdateStatus.CurrentFile = file;
                            try
                            {
                                if (ShouldShutdown)
                                {
                                    return;
                                }

                                // DownloadUpdateFile throws on any failure, so the lines after it
                                // run only for a verified file.
                                DownloadUpdateFile(file);
                                file.DownloadSucceeded = true;
                                ++ContentUpdateStatus.FilesDownloaded;
                                if (file.CopySucceeded == false)
                                {
                                    // An archive replaces its single copy count with one count per
                                    // entry that has a file name, skipping folder entries.
                                    // Example: 3 files and 1 folder in the zip raise FilesToCopy
                                    // by 2. The byte total adds the uncompressed length of every
                                    // entry.
                                    if (file.Command == UpdateCommands.Unzip)
                                    {
                                        using (ZipArchive archive = new ZipArchive(new FileStream(file.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read, false))
                                        {
                                            --ContentUpdateStatus.FilesToCopy;
                                            ContentUpdateStatus.FilesToCopy += archive.Entries.Where(delegate(ZipArchiveEntry zae) { return (string.IsNullOrEmpty(zae.Name) == false); }).Count();
                                            if (ContentUpdateStatus.BytesToCopy > -1)
                                            {
                                                ContentUpdateStatus.BytesToCopy += archive.Entries.Sum(delegate(ZipArchiveEntry ze) { return ze.Length; });
                                            }
                                        }//using
                                    }
                                    else
                                    {
                                        if (ContentUpdateStatus.BytesToCopy > -1)
                                        {
                                            // Example: with BytesToCopy at 500 and no Size, this
                                            // adds -501, leaving -1, which blocks every later
                                            // addition.
                                            ContentUpdateStatus.BytesToCopy += (file.Size != null ? (long)file.Size : -(ContentUpdateStatus.BytesToCopy + 1)/*Bump us into 'error' range....*/);
                                        }
                                    }
                                }
                                // Logging the file to the server is best effort. A failure skips
                                // to the next file, but the download stays counted as done.
                                try
                                {
                                    DoContentFileLog(file);
                                }
                                catch (Exception) { continue; }
                            }
                            catch (OperationCanceledException)
                            {
                                return;
                            }
                            catch (Exception ex)
                            {
                                file.LastError = ex.GetType().Name + ": " + ex.Message;
                                failures = true;
                            }
                            finally
                            {
                                ContentUpdateStatus.CurrentFile = null;
                            }
                        }//foreach

                        // Stops after a clean pass or the last allowed one. Otherwise it waits 30
                        // s of process uptime, checking for shutdown every second.
                        if (failures == false || i == 1)
                        {
                            break;
                        }
                        long endTicks = Shared.Globals.GetProcUptimeMs() + (30 * 1000);
                        while (Shared.Globals.GetProcUptimeMs() < endTicks)
                        {
                            if (ShouldShutdown)
                            {
                                return;
                            }
                            Thread.Sleep(1000);
                        }
                    }//for
                    {
                        // Any file still not downloaded after all passes aborts the update before
                        // anything on disk changes. Up to ten URLs are logged with their last
                        // errors, plus a count of the rest; 14 failures log 10 and "(and 4 more)".
                        List<UpdateFile> missingFiles = fileList.Where(delegate(UpdateFile file)
                        {
                            return (file.DownloadSucceeded == false);
                        }).ToList();
                        if (missingFiles.Count > 0)
                        {
                            IEnumerable<string> failureList = missingFiles.Take(10).Select(delegate(UpdateFile file)
                            {
                                return file.Url + "\r\n" + file.LastError;
                            });
                            StringBuilder sb = new StringBuilder("Content update failed. The following files have failed to download:\r\n\r\n" + string.Join("\r\n\r\n", failureList), 1024);
                            if (missingFiles.Count > 10)
                            {
                                sb.Append("\r\n\r\n(and " + (missingFiles.Count - 10) + " more)...");
                            }
                            Log.Err(sb.ToString());
                            return;
                        }
                    }

                    ContentUpdateStatus.State = ContentUpdateStates.WaitForUserIdle;
                    // Polls every second, with no time limit, until the app enters content update
                    // mode or shutdown is requested; one more second then passes before the flag
                    // check.
                    while (KioApp.EnterContentUpdateMode(KioApp.ContentUpdateModes.ContentUpdate) == false && ShouldShutdown == false)
                    {
                        Thread.Sleep(1000);
                    }
                    Thread.Sleep(1000);

                    if (ShouldShutdown)
                    {
                        return;
                    }
                    // From here on the app may be in update mode, so any exit triggers the restart
                    // in the finally.
                    restartRequested = true;

                    ContentUpdateStatus.State = ContentUpdateStates.DeleteFiles;
                    // Deletions reuse the download attempt count as their pass limit. A file
                    // counts as deleted when nothing is at its destination or after a real delete.
                    // A size or hash mismatch leaves the file in place, logs an error and marks it
                    // done, so it is not retried.
                    for (int i = Globals.Settings.kwServer.contentUpdating.maxDownloadAttempts; i > 0; --i)
                    {
                        IEnumerable<UpdateFile> files = fileList.Where(delegate(UpdateFile file)
                        {
                            return (file.DeleteSucceeded == false);
                        });
                        bool failures = false;
                        foreach (UpdateFile file in files)
                        {
                            ContentUpdateStatus.CurrentFile = file;
                            try
                            {
                                if (ShouldShutdown)
                                {
                                    // Shutdown is raised as OperationCanceledException so the
                                    // dedicated catch below returns without marking a failure.
                                    throw new OperationCanceledException();
                                }

                                FileInfo fInfo = new FileInfo(file.DestinationPath);

                                if (fInfo.Exists == false)
                                {
                                    file.DeleteSucceeded = true;
                                    ++ContentUpdateStatus.FilesDeleted;
                                    continue;
                                }
                                if (file.Size != null)
                                {
                                    if (fInfo.Length != (long)file.Size)
                                    {
                                        file.DeleteSucceeded = true;
                                        Log.Err(string.Format("Deleting file '{0}' failed:\r\n\r\n{1}", file.DestinationPath, "File length check mismatch."));
                                        continue;
                                    }
                                }
                                if (string.IsNullOrWhiteSpace(file.Hash) == false)
                                {
                                    if (string.Compare(file.Hash, GetMD5OfFile(fInfo.FullName), true) != 0)
                                    {
                                        file.DeleteSucceeded = true;
                                        Log.Err(string.Format("Deleting file '{0}' failed:\r\n\r\n{1}", file.DestinationPath, "File hash check mismatch."));
                                        continue;
                                    }
                                }
                                // Attributes are reset to Normal first because FileInfo.Delete
                                // fails on read-only files.
                                fInfo.Attributes = FileAttributes.Normal;
                                fInfo.Delete();
                                file.DeleteSucceeded = true;
                            }
                            catch (OperationCanceledException)
                            {
                                return;
                            }
                            catch (Exception ex)
                            {
                                file.LastError = ex.GetType().Name + ": " + ex.Message;
                                // Only a file still not marked as deleted makes the pass count as
                                // failed.
                                if (file.DeleteSucceeded == false)
                                {
                                    failures = true;
                                }
                            }
                            finally
                            {
                                ContentUpdateStatus.CurrentFile = null;
                            }
                        }//foreach

                        if (failures == false || i == 1)
                        {
                            break;
                        }
                        long endTicks = Shared.Globals.GetProcUptimeMs() + (30 * 1000);
                        while (Shared.Globals.GetProcUptimeMs() < endTicks)
                        {
                            if (ShouldShutdown)
                            {
                                return;
                            }
                            Thread.Sleep(1000);
                        }
                    }//for
                    {
                        List<UpdateFile> missingFiles = fileList.Where(delegate(UpdateFile file)
                        {
                            return (file.DeleteSucceeded == false);
                        }).ToList();
                        // Delete failures are only logged; unlike download and copy failures, they
                        // do not stop the update, which goes on to copy.
                        if (missingFiles.Count > 0)
                        {
                            IEnumerable<string> failureList = missingFiles.Take(10).Select(delegate(UpdateFile file)
                            {
                                return file.DestinationPath + "\r\n" + file.LastError;
                            });
                            StringBuilder sb = new StringBuilder("The following files have failed to delete:\r\n\r\n" + string.Join("\r\n\r\n", failureList), 1024);
                            if (missingFiles.Count > 10)
                            {
                                sb.Append("\r\n\r\n(and " + (missingFiles.Count - 10) + " more)...");
                            }
                            Log.Err(sb.ToString());
                        }
                    }

                    ContentUpdateStatus.State = ContentUpdateStates.CopyFiles;
                    // Copy passes reuse the same attempt count. Destinations are opened with
                    // FileMode.Create, so an existing file is overwritten from the temp copy.
                    for (int i = Globals.Settings.kwServer.contentUpdating.maxDownloadAttempts; i > 0; --i)
                    {
                        IEnumerable<UpdateFile> files = fileList.Where(delegate(UpdateFile file)
                        {
                            return (file.CopySucceeded == false);
                        });
                        bool failures = false;
                        foreach (UpdateFile file in files)
                        {
                            if (ShouldShutdown)
                            {
                                return;
                            }
                            
                            ContentUpdateStatus.CurrentFile = file;
                            long curBytesCopied = 0;
                            int curFilesCopied = 0;
                            try
                            {
                                if (file.Command == UpdateCommands.Unzip)
                                {
                                    // The archive is read from the temp copy. With leaveOpen
                                    // false, disposing the archive also closes the FileStream.
                                    using (ZipArchive archive = new ZipArchive(new FileStream(file.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read, false))
                                    {
                                        foreach (ZipArchiveEntry entry in archive.Entries)
                                        {
                                            // Entries resolve under the folder of DestinationPath.
                                            // GetArchiveEntryPath throws for any entry that would
                                            // land outside it, which fails this file.
                                            string fullPath = GetArchiveEntryPath(Path.GetDirectoryName(file.DestinationPath), entry.FullName);
                                            // A path with no file-name part, such as one ending in
                                            // a separator, is a folder entry: it is created and
                                            // given a timestamp rather than written.
                                            if (Path.GetFileName(fullPath).Length == 0)
                                            {
                                                Directory.CreateDirectory(fullPath);
                                                Directory.SetLastWriteTime(fullPath, entry.LastWriteTime.DateTime);
                                            }
                                            else
                                            {
                                                string folderPath = Path.GetDirectoryName(fullPath);
                                                Directory.CreateDirectory(folderPath);
                                                using (Stream writeFromReadTo = entry.Open())
                                                {
                                                    using (FileStream writeFromReadToFile = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                                                    {
                                                        int numReadBytes;
                                                        byte[] copyBuffer = new byte[4096];
                                                        while ((numReadBytes = writeFromReadTo.Read(copyBuffer, 0, copyBuffer.Length)) > 0)
                                                        {
                                                            writeFromReadToFile.Write(copyBuffer, 0, numReadBytes);
                                                            //Doing this here so we have incremental progress over big files.
                                                            ContentUpdateStatus.BytesCopied += numReadBytes;
                                                            curBytesCopied += numReadBytes;
                                                        }
                                                    }//using
                                                }//using
                                                // Timestamps come from the archive, so extracted
                                                // files keep their packaged write times instead of
                                                // the extraction time.
                                                File.SetLastWriteTime(fullPath, entry.LastWriteTime.DateTime);
                                                ++ContentUpdateStatus.FilesCopied;
                                                ++curFilesCopied;
                                            }
                                        }//foreach
                                    }//using
                                }
                                else
                                {
                                    using (FileStream copyReadFrom = new FileStream(file.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                                    {
                                        string folderPath = Path.GetDirectoryName(file.DestinationPath);
                                        if (Directory.Exists(folderPath) == false)
                                        {
                                            Directory.CreateDirectory(folderPath);
                                        }
                                        using (FileStream copyWriteToFile = new FileStream(file.DestinationPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                                        {
                                            int numReadBytes;
                                            byte[] copyBuffer = new byte[4096];
                                            while ((numReadBytes = copyReadFrom.Read(copyBuffer, 0, copyBuffer.Length)) > 0)
                                            {
                                                copyWriteToFile.Write(copyBuffer, 0, numReadBytes);
                                                //Doing this here so we have incremental progress over big files.
                                                ContentUpdateStatus.BytesCopied += numReadBytes;
                                                curBytesCopied += numReadBytes;
                                            }//while
                                        }//using
                                    }//using
                                    ++ContentUpdateStatus.FilesCopied;
                                    ++curFilesCopied;
                                }//else
                                file.CopySucceeded = true;
                            }
                            catch (OperationCanceledException)
                            {
                                return;
                            }
                            catch (Exception ex)
                            {
                                file.LastError = ex.GetType().Name + ": " + ex.Message;
                                // Counts added for this file are rolled back so that a retry pass
                                // does not count its bytes twice; a 10 MB file that fails at 6 MB
                                // subtracts those 6 MB.
                                ContentUpdateStatus.BytesCopied -= curBytesCopied;
                                ContentUpdateStatus.FilesCopied -= curFilesCopied;
                                failures = true;
                            }
                            finally
                            {
                                ContentUpdateStatus.CurrentFile = null;
                            }
                        }//foreach

                        if (failures == false || i == 1)
                        {
                            break;
                        }
                        long endTicks = Shared.Globals.GetProcUptimeMs() + (30 * 1000);
                        while (Shared.Globals.GetProcUptimeMs() < endTicks)
                        {
                            if (ShouldShutdown)
                            {
                                return;
                            }
                            Thread.Sleep(1000);
                        }
                    }//for
                    {
                        List<UpdateFile> missingFiles = fileList.Where(delegate(UpdateFile file)
                        {
                            return (file.CopySucceeded == false);
                        }).ToList();
                        // Any file left uncopied aborts the update before commands run.
                        // restartRequested is already true, so the finally still restarts the app.
                        if (missingFiles.Count > 0)
                        {
                            IEnumerable<string> failureList = missingFiles.Take(10).Select(delegate(UpdateFile file)
                            {
                                return file.DestinationPath + "\r\n" + file.LastError;
                            });
                            StringBuilder sb = new StringBuilder("Content update failed. The following files have failed to copy:\r\n\r\n" + string.Join("\r\n\r\n", failureList), 1024);
                            if (missingFiles.Count > 10)
                            {
                                sb.Append("\r\n\r\n(and " + (missingFiles.Count - 10) + " more)...");
                            }
                            Log.Err(sb.ToString());
                            return;
                        }
                    }

                    // One loop serves four phases. After each foreach the switch advances State
                    // and swaps the filter from Merge to Register to Execute to ServiceExecute;
                    // when State is ServiceExecuteFiles no case matches and the loop breaks. Each
                    // file runs through cmd.exe via ServiceCommHelper, and failures or non-zero
                    // exit codes only produce warnings.
                    ContentUpdateStatus.State = ContentUpdateStates.MergeFiles;
                    {
                        IEnumerable<UpdateFile> files = fileList.Where(delegate(UpdateFile file)
                        {
                            return (file.Command == UpdateCommands.Merge);
                        });
                        while (true)
                        {
                            foreach (UpdateFile file in files)
                            {
                                ContentUpdateStatus.CurrentFile = file;
                                string command = null;
                                string curDir = null;
                                bool asService = false;
                                int timeoutMs = 0;
                                Action doPostProc = null;
                                try
                                {
                                    // Template for cmd /d /q /c with the program path quoted;
                                    // arguments are appended after the closing quote. For Merge
                                    // this gives cmd.exe /d /q /c "<system>\reg.exe" import "<temp
                                    // file>".
                                    command = Path.Combine(Environment.SystemDirectory, "cmd.exe") + @" /d /q /c ""{0}""";
                                    switch (file.Command)
                                    {
                                        case UpdateCommands.Merge:
                                            // Registry files are imported from TempFilePath, while
                                            // Register, Execute and ServiceExecute act on
                                            // DestinationPath.
                                            command = string.Format(command, Path.Combine(Environment.SystemDirectory, "reg.exe")) + @" import """ + file.TempFilePath + @"""";
                                            curDir = Environment.SystemDirectory;
                                            asService = false;
                                            timeoutMs = 60000;
                                            doPostProc = delegate()
                                                         {
                                                             ++ContentUpdateStatus.FilesMerged;
                                                         };
                                            break;

                                        case UpdateCommands.Register:
                                            command = string.Format(command, Path.Combine(Environment.SystemDirectory, "regsvr32.exe")) + @" /s """ + file.DestinationPath + @"""";
                                            curDir = Environment.SystemDirectory;
                                            // asService is passed to ExecuteCommandLine for
                                            // Register and ServiceExecute. regsvr32 runs silently
                                            // through /s.
                                            asService = true;
                                            timeoutMs = 60000;
                                            doPostProc = delegate()
                                                         {
                                                             ++ContentUpdateStatus.FilesRegistered;
                                                         };
                                            break;

                                        case UpdateCommands.Execute:
                                            command = string.Format(command, file.DestinationPath);
                                            curDir = Path.GetDirectoryName(file.DestinationPath);
                                            asService = false;
                                            timeoutMs = 600000;        //10 minutes.
                                            doPostProc = delegate()
                                                         {
                                                             ++ContentUpdateStatus.FilesExecuted;
                                                         };
                                            break;

                                        case UpdateCommands.ServiceExecute:
                                            command = string.Format(command, file.DestinationPath);
                                            curDir = Path.GetDirectoryName(file.DestinationPath);
                                            asService = true;
                                            timeoutMs = 600000;        //10 minutes.
                                            doPostProc = delegate()
                                                         {
                                                             ++ContentUpdateStatus.FilesSvcExecuted;
                                                         };
                                            break;

                                        default:
                                            continue;
                                    }//switch

                                    // A null PID leaves nothing to wait on, so the loop moves to
                                    // the next file, and the finally still bumps the counter.
                                    // Otherwise the wait is capped at the timeout (60 s for merge
                                    // and register, 10 min for execute), and a process still
                                    // running after that is left alone.
                                    int? clientPid = Globals.ServiceCommHelper.ExecuteCommandLine(command, curDir, asService);
                                    if (clientPid == null || timeoutMs < 1)
                                    {
                                        continue;
                                    }
                                    using (Process client = Process.GetProcessById((int)clientPid))
                                    {
                                        if (client.WaitForExit(timeoutMs) == true)
                                        {
                                            if (client.ExitCode != 0)
                                            {
                                                Log.Warn(string.Format("Executing command '{0}' returned exit code '{1}' during content update.", command, client.ExitCode));
                                            }
                                        }
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    Log.Warn(string.Format("Executing command for file '{0}' failed during content update:\r\n\r\n{1}", command ?? file.DestinationPath, ex));
                                }
                                finally
                                {
                                    try
                                    {
                                        // Counters rise in the finally whether the command
                                        // succeeded, failed or timed out, so they track files
                                        // attempted rather than files that succeeded.
                                        doPostProc();
                                    }
                                    catch (Exception) { }
                                    ContentUpdateStatus.CurrentFile = null;
                                }
                            }//foreach

                            switch (ContentUpdateStatus.State)
                            {
                                case ContentUpdateStates.MergeFiles:
                                    ContentUpdateStatus.State = ContentUpdateStates.RegisterFiles;
                                    files = fileList.Where(delegate(UpdateFile file)
                                    {
                                        return (file.Command == UpdateCommands.Register);
                                    });
                                    continue;
                                case ContentUpdateStates.RegisterFiles:
                                    ContentUpdateStatus.State = ContentUpdateStates.ExecuteFiles;
                                    files = fileList.Where(delegate(UpdateFile file)
                                    {
                                        return (file.Command == UpdateCommands.Execute);
                                    });
                                    continue;
                                case ContentUpdateStates.ExecuteFiles:
                                    ContentUpdateStatus.State = ContentUpdateStates.ServiceExecuteFiles;
                                    files = fileList.Where(delegate(UpdateFile file)
                                    {
                                        return (file.Command == UpdateCommands.ServiceExecute);
                                    });
                                    continue;
                            }
                            break;
                        }//while
                    }

                    // The temp folder's contents are removed but the folder itself is kept. Errors
                    // other than cancellation are ignored.
                    ContentUpdateStatus.State = ContentUpdateStates.CleanupTemp;
                    try
                    {
                        DeleteDirectory(tempFolder, true);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception) { }

                    ContentUpdateStatus.State = ContentUpdateStates.CallUpdateComplete;
                    // Attempts total maxDownloadAttempts, with at least one. With 3, failures drop
                    // retryCount to 2, 1 and then 0, which logs the last error and stops; with 0,
                    // the first failure already stops. Waits between attempts are 30 s of process
                    // uptime.
                    int retryCount = Globals.Settings.kwServer.contentUpdating.maxDownloadAttempts;
                    for (string errMsg; DoContentUpdateComplete(out errMsg) == false; )
                    {
                        if (--retryCount < 1)
                        {
                            Log.Warn("Notifying server of content update complete has failed with the following error:\r\n\r\n" + (errMsg ?? "[UNKNOWN]"));
                            break;
                        }
                        long endTicks = Shared.Globals.GetProcUptimeMs() + (30 * 1000);
                        while (Shared.Globals.GetProcUptimeMs() < endTicks)
                        {
                            if (ShouldShutdown)
                            {
                                return;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Err("Content update failed:\r\n\r\n" + ex.ToString());
                }
                finally
                {
                    // Restarts only if update mode was entered and nothing else is already closing
                    // the app. State returns to Idle on every path, including early returns.
                    if (restartRequested && KioApp.Exiting == false && ShouldShutdown == false)
                    {
                        KioApp.RestartAfterExit = true;
                        KioApp.PostExitMsg();
                    }
                    ContentUpdateStatus.State = ContentUpdateStates.Idle;
                    Interlocked.Decrement(ref _isRunning);
                }
            }
            finally
            {
                if (cpLock != null)
                {
                    try
                    {
                        cpLock.Dispose();
                    }
                    catch (Exception) { }
                    cpLock = null;
                }
            }
        }

        /// <summary>
        /// Fetches the list under updateRoot with a blocking task. Errors propagate to
        /// DoContentUpdate, whose catch logs them and ends the update.
        /// </summary>
        private static UpdateFileList GetContentUpdateList(string updateRoot)
        {
            GetContentListTask task = null;
            try
            {
                task = new GetContentListTask(updateRoot);
                _shutdownWaitList.Add(task);

                task.ExecuteAsync();
                task.WaitHandle.WaitOne();

                if (task.TaskResult == null)
                {
                    throw new Exception("Invalid task result returned.");
                }
                else if (task.TaskResult.Success == false)
                {
                    if (task.TaskResult.Exception == null)
                    {
                        throw new Exception("Task failed for unknown reason.");
                    }
                    throw task.TaskResult.Exception;
                }
                return task.TaskResult.Result;
            }
            finally
            {
                if (task != null)
                {
                    _shutdownWaitList.Remove(task);
                    try
                    {
                        task.Dispose();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Blocking report of one file. It returns the task's boolean result, which the caller
        /// ignores, and throws on failure.
        /// </summary>
        private static bool DoContentFileLog(UpdateFile file)
        {
            ContentFileLogTask task = null;
            try
            {
                task = new ContentFileLogTask(file);
                _shutdownWaitList.Add(task);

                task.ExecuteAsync();
                task.WaitHandle.WaitOne();

                if (task.TaskResult == null)
                {
                    throw new Exception("Invalid task result returned.");
                }
                else if (task.TaskResult.Success == false)
                {
                    if (task.TaskResult.Exception == null)
                    {
                        throw new Exception("Task failed for unknown reason.");
                    }
                    throw task.TaskResult.Exception;
                }
                return task.TaskResult.Result;
            }
            finally
            {
                if (task != null)
                {
                    _shutdownWaitList.Remove(task);
                    try
                    {
                        task.Dispose();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Unlike its sibling helpers, this never throws: any failure becomes false with the
        /// exception text in errMsg. errMsg is null on a normal return, even when the server's
        /// result is false.
        /// </summary>
        private static bool DoContentUpdateComplete(out string errMsg)
        {
            ContentUpdateCompleteTask task = null;
            try
            {
                task = new ContentUpdateCompleteTask();
                _shutdownWaitList.Add(task);

                task.ExecuteAsync();
                task.WaitHandle.WaitOne();

                if (task.TaskResult == null)
                {
                    throw new Exception("Invalid task result returned.");
                }
                else if (task.TaskResult.Success == false)
                {
                    if (task.TaskResult.Exception == null)
                    {
                        throw new Exception("Task failed for unknown reason.");
                    }
                    throw task.TaskResult.Exception;
                }
                errMsg = null;
                return task.TaskResult.Result;
            }
            catch (Exception ex)
            {
                errMsg = ex.ToString();
                return false;
            }
            finally
            {
                if (task != null)
                {
                    _shutdownWaitList.Remove(task);
                    try
                    {
                        task.Dispose();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Downloads one file to TempFilePath, reusing an existing temp copy when possible. A temp
        /// file of exactly the expected size counts as done without a request; a smaller one is
        /// resumed with a Range request; anything else is fetched whole and overwritten. Afterwards
        /// length and MD5 are checked, and a bad file is deleted so the next attempt starts clean.
        /// On any exception, the progress bytes counted by this call are subtracted before
        /// rethrowing.
        /// </summary>
        private static void DownloadUpdateFile(UpdateFile file)
        {
            long cleanupBytesDownloaded = 0;
            bool resuming = false;
            bool alreadyDownloaded = false;
            try
            {
                FileInfo outFile = new FileInfo(file.TempFilePath);
                if (outFile.Exists)
                {
                    // Example: with Size 1000, a 1000-byte temp file skips the request and a
                    // 400-byte one resumes from 400. A 1200-byte file, or a missing Size, means a
                    // download from scratch.
                    if (file.Size != null && outFile.Length == (long)file.Size)
                    {
                        ContentUpdateStatus.BytesDownloaded += (long)file.Size;
                        cleanupBytesDownloaded += (long)file.Size;
                        alreadyDownloaded = true;
                    }
                    else if (file.Size != null && (long)file.Size > outFile.Length)
                    {
                        resuming = true;
                    }
                }
                if (alreadyDownloaded == false)
                {
                    HttpWebRequest httpRequest = WebRequest.Create(file.Url) as HttpWebRequest;
                    if (Globals.Settings.kwServer.kwsClientCert != null && Globals.Settings.kwServer.kwsClientCert.certificate != null)
                    {
                        httpRequest.ClientCertificates.Add(Globals.Settings.kwServer.kwsClientCert.certificate);
                    }
                    if (MachineSettings.Current.kwsClientCert != null && MachineSettings.Current.kwsClientCert.certificate != null)
                    {
                        httpRequest.ClientCertificates.Add(MachineSettings.Current.kwsClientCert.certificate);
                    }
                    if (resuming)
                    {
                        httpRequest.AddRange(outFile.Length);
                    }
                    using (HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse)
                    {
                        if (resuming)
                        {
                            // A 206 reply means the server honoured the range, so the bytes
                            // already on disk count as downloaded. Any other status means the
                            // whole file is coming, so resuming is cleared and the temp file is
                            // recreated.
                            if (httpResponse.StatusCode == HttpStatusCode.PartialContent)
                            {
                                ContentUpdateStatus.BytesDownloaded += outFile.Length;
                            }
                            else
                            {
                                resuming = false;
                            }
                        }

                        using (Stream inboundFormData = httpResponse.GetResponseStream())
                        {
                            if (ShouldShutdown)
                            {
                                throw new OperationCanceledException();
                            }
                            //Make sure the directory for the temp file already exists.
                            if (Directory.Exists(outFile.DirectoryName) == false)
                            {
                                Directory.CreateDirectory(outFile.DirectoryName);
                            }
                            // OpenOrCreate plus a seek to the end appends the ranged bytes after
                            // the existing ones; Create truncates the file for a full download.
                            using (FileStream outFormData = new FileStream(outFile.FullName, (resuming ? FileMode.OpenOrCreate : FileMode.Create), FileAccess.ReadWrite, FileShare.Read))
                            {
                                if (resuming)
                                {
                                    outFormData.Seek(0, SeekOrigin.End);
                                }
                                int numReadBytes;
                                byte[] copyBuffer = new byte[4096];
                                while (ShouldShutdown == false && (numReadBytes = inboundFormData.Read(copyBuffer, 0, copyBuffer.Length)) > 0)
                                {
                                    outFormData.Write(copyBuffer, 0, numReadBytes);
                                    //Doing this here so we have incremental progress over big files.
                                    ContentUpdateStatus.BytesDownloaded += numReadBytes;
                                    cleanupBytesDownloaded += numReadBytes;
                                }
                                // Shutdown ends the read loop early. The throw keeps the partial
                                // file from being checked or counted as complete, and the file
                                // stays on disk for a later resume.
                                if (ShouldShutdown)
                                {
                                    throw new OperationCanceledException();
                                }
                            }//using
                            outFile.Refresh();
                        }//using
                    }//using
                    // The length check runs only for new downloads. A wrong length deletes the
                    // temp file and fails this attempt.
                    if (file.Size != null)
                    {
                        if (outFile.Length != (long)file.Size)
                        {
                            outFile.Attributes = FileAttributes.Normal;
                            outFile.Delete();
                            throw new Exception("File length check mismatch.");
                        }
                    }
                }

                // The hash is checked even for a reused temp file. The MD5 is uppercase hex and is
                // compared ignoring case.
                if (string.IsNullOrWhiteSpace(file.Hash) == false)
                {
                    if (string.Compare(file.Hash, GetMD5OfFile(outFile.FullName), true) != 0)
                    {
                        outFile.Attributes = FileAttributes.Normal;
                        outFile.Delete();
                        throw new Exception("File hash check mismatch.");
                    }
                }
                // When the list gave no size, the real length is stored on the file, and the copy
                // totals and delete check that follow use it.
                if (file.Size == null)
                {
                    file.Size = outFile.Length;
                }
            }
            catch (Exception)
            {
                ContentUpdateStatus.BytesDownloaded -= cleanupBytesDownloaded;
                throw;
            }
        }

        /// <summary>
        /// Combines a folder and an archive entry name, refusing any name whose full path falls
        /// outside the folder. The base gets a trailing separator so that a sibling such as
        /// C:\Content2 does not pass as inside C:\Content. For example, base C:\Content with entry
        /// ..\x.txt resolves to C:\x.txt and throws IOException. The combined path, not the full
        /// path, is returned, and an empty base is checked against the current directory.
        /// </summary>
        private static string GetArchiveEntryPath(string baseFolder, string entryName)
        {
            string combined = Path.Combine(baseFolder, entryName);
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullTarget = Path.GetFullPath(combined);
            if (fullTarget.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) == false)
            {
                throw new IOException(string.Format("Archive entry '{0}' resolves outside of the destination folder.", entryName));
            }
            return combined;
        }

        /// <summary>
        /// Hashes the file in 4 KB blocks and returns 32 uppercase hex characters; a shutdown
        /// between blocks throws OperationCanceledException. After the loop readCnt is 0, so
        /// TransformFinalBlock finishes with an empty block, and all the data has already gone
        /// through TransformBlock.
        /// </summary>
        private static string GetMD5OfFile(string filePath)
        {
            using (FileStream temp = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                temp.Seek(0, SeekOrigin.Begin);
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    int readCnt = 0;
                    byte[] buffer = new byte[4096];
                    while (ShouldShutdown == false && (readCnt = temp.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        md5.TransformBlock(buffer, 0, readCnt, buffer, 0);
                    }
                    if (ShouldShutdown)
                    {
                        throw new OperationCanceledException();
                    }
                    md5.TransformFinalBlock(buffer, 0, readCnt);
                    string ret = string.Join(string.Empty, md5.Hash.Select(delegate(byte b) { return b.ToString("X2"); }));
                    return ret;
                }
            }
        }

        /// <summary>
        /// Depth-first removal: files go first via Utils.DeleteFileSafe, then each subfolder
        /// recursively with keep_target false, so it is removed once empty. With keep_target true
        /// the top folder stays. Shutdown is checked after each file and folder and throws
        /// OperationCanceledException. Failures to remove a folder itself are ignored, so a folder
        /// that still holds files stays.
        /// </summary>
        private static void DeleteDirectory(string target_dir, bool keep_target)
        {
            IEnumerable<string> files = Directory.EnumerateFiles(target_dir);
            IEnumerable<string> dirs = Directory.EnumerateDirectories(target_dir);

            foreach (string file in files)
            {
                Utils.DeleteFileSafe(file);
                if (ShouldShutdown)
                {
                    throw new OperationCanceledException();
                }
            }
            foreach (string dir in dirs)
            {
                DeleteDirectory(dir, false);
                if (ShouldShutdown)
                {
                    throw new OperationCanceledException();
                }
            }
            if (keep_target == true)
            {
                return;
            }
            try
            {
                Directory.Delete(target_dir, false);
            }
            catch (Exception) { }

            return;
        }

        #endregion

    }
}
#endregion
