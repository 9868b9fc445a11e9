/*
 * Hosts a Windows service that supervises registered client processes and exposes a local
 * named-pipe endpoint through which those clients register, send heartbeats, ask to be restarted
 * or to exit, launch command lines in their session, and exchange urgent event-log entries.
 * Registrations go into the shared kwInstances list, and a one-second timer walks a snapshot of
 * that list. On each tick it moves every instance through the states Running, Restarting, Hanging,
 * Starting and Remove: it detects exited or silent processes, kills hung ones, and relaunches them
 * into the owning user's session. OnStart must open the host and arm the timer. OnStop closes the
 * host, disarms the timer and then waits for any tick still in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using BRIRONO.DormeRo.Client.Platform.Shared;
using KioWareServer = BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
    /// <summary>
    /// Single instance mode is what allows the constructor to hand this already-built object to
    /// ServiceHost, so every pipe call runs on this one object and shares its fields with the timer
    /// thread. Exception details are returned to callers in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    internal class ClientService : ServiceBase, IClientMonSvc
    {
        /// <summary>
        /// Fires every 1000 ms and drives tmrDoWork_Elapsed, which does all supervision work.
        /// </summary>
        private volatile System.Timers.Timer tmrDoWork = null;
        /// <summary>
        /// Three-state gate for the timer: -1 means stopped, 0 means armed and idle, 1 means a tick
        /// is running. Ticks only move 0 to 1 and back, so ticks never overlap, and a stop that
        /// sets -1 during a tick is not undone when that tick ends.
        /// </summary>
        private Int64 syncDoWork = -1;
        /// <summary>
        /// Read by OnStop so that it can wait until an in-progress tick has left its finally block.
        /// </summary>
        private volatile bool doingWork = false;
        
        /// <summary>
        /// Every registered instance record, including ones marked None or Remove that are on their
        /// way out.
        /// </summary>
        private volatile List<KioWareInstance> kwInstances = null;
        /// <summary>
        /// Supplies the monotonic millisecond clock behind all heartbeat, kill-retry and
        /// start-retry timestamps stored on instances. It restarts at zero on each OnStart.
        /// </summary>
        private volatile Stopwatch swTimestamps = null;
        /// <summary>
        /// Serializes process creation and registration. Creation also calls
        /// Directory.SetCurrentDirectory, which changes the current directory for the whole
        /// process.
        /// </summary>
        private object registerLock = null;

        /// <summary>
        /// SpinLock is a mutable struct, so it must always be used through this field. Entering a
        /// copy would give no exclusion. It guards urgentEventQueue only.
        /// </summary>
        private SpinLock urgentEventLock;
        private Queue<KioWareServer.SendEventLogTask.EventLogEntry> urgentEventQueue;
        
        // Notes:
        //   * Modifying/viewing the 'kwInstances' list requires 'lock(kwInstances)'.
        //   * Individual read/writes to kwInstance members (but not the list itself) are atomic, so no lock is needed.

        private bool ShouldStop { get { return (Interlocked.Read(ref this.syncDoWork) == (Int64)(-1)); } }

        /// <summary>
        /// Created once in the constructor and opened in OnStart.
        /// </summary>
        private System.ServiceModel.ServiceHost svcHost = null;
        /// <summary>
        /// The net.pipe scheme means the endpoint is reachable only from the local machine.
        /// </summary>
        private static readonly Uri ServiceUri = new Uri("net.pipe://localhost/BRIRONO/KioWare/Client/Platform/Service/ClientService_IClientMonSvc");

        public ClientService()
        {
            try 
            {
                // Must run before the ServiceName assignment below, because it sets a placeholder
                // service name that the next line overwrites.
                this.InitializeComponent();

                this.ServiceName = Globals.ServiceName;

                this.AutoLog = false;
                this.CanShutdown = true;
                this.CanStop = true;
                this.CanPauseAndContinue = false;
                this.CanHandleSessionChangeEvent = false;
                this.CanHandlePowerEvent = false;

                // create complex members
                this.registerLock = new object();
                // These members must exist before the timer or the host can deliver any call,
                // which is why they are built here and not in OnStart.
                this.kwInstances = new List<KioWareInstance>();
                this.swTimestamps = new Stopwatch();
                this.doingWork = false;
                this.syncDoWork = -1;
                // Created stopped. StartTimer starts it and arms syncDoWork.
                this.tmrDoWork = new System.Timers.Timer(1000.0);
                this.tmrDoWork.Elapsed += new System.Timers.ElapsedEventHandler(tmrDoWork_Elapsed);

                // create service host
                this.svcHost = new ServiceHost(this, ClientService.ServiceUri);
                // The same URI is used as the base address and the endpoint address, with default
                // NetNamedPipeBinding settings.
                this.svcHost.AddServiceEndpoint(typeof(IClientMonSvc), new NetNamedPipeBinding(), ClientService.ServiceUri);

                this.urgentEventLock = new SpinLock();
                this.urgentEventQueue = new Queue<KioWareServer.SendEventLogTask.EventLogEntry>();
            }
            catch (Exception e) { Globals.LogError("Error while initializing SvcMain.\r\n\r\n" + e.ToString()); throw; }
        }

        /// <summary>
        /// Resets the list and clock before opening the host, so that the first registration is
        /// timestamped against the new zero.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Every handler in this class logs the full exception and rethrows it, so the
                // service controller still sees the failure.
                Globals.LogDebug("OnStart called.");

                // clear instance list
                this.kwInstances.Clear();

                // restart stopwatch
                this.swTimestamps.Restart();

                // open the service host
                this.svcHost.Open();

                // turn on pulse timer
                this.StartTimer();

                // The timer's first tick comes roughly one second after it is started.
                Globals.LogInfo("Service started.");
            }
            catch (Exception e) { Globals.LogError("Error in OnStart.\r\n\r\n" + e.ToString()); throw; }
        }

        /// <summary>
        /// Closing the host first stops new registrations and heartbeats from arriving while the
        /// timer is being disarmed.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Globals.LogDebug("OnStop called.");

                // close the service host
                this.svcHost.Close();

                // turn off pulse timer
                this.StopTimer();

                // reset stopwatch
                this.swTimestamps.Reset();

                // clear instance list
                this.kwInstances.Clear();

                // wait for pending work to finish
                var swWaiting = new Stopwatch();
                // A tick already past its gate keeps running until it finishes or sees ShouldStop
                // between instances. This loop waits for it.
                swWaiting.Start();
                while (this.doingWork)
                {
                    // Polls every 50 ms. A tick that is processing one instance cannot be
                    // interrupted in the middle of it.
                    Thread.Sleep(50);

                    // check wait time and request more if needed
                    if (swWaiting.ElapsedMilliseconds >= 5000)
                    {
                        // Asks the service controller for 5 more seconds each time 5 seconds pass,
                        // so a slow tick does not make the stop request time out.
                        this.RequestAdditionalTime(5000);
                        swWaiting.Restart();
                    }
                }
                // The list is cleared again after the wait because a finishing tick may have
                // changed it.
                swWaiting.Stop();

                // clear instance list
                this.kwInstances.Clear();
                
                // After this, OnStart can reuse the same host field only if it can be reopened;
                // the shown code never recreates it.
                Globals.LogInfo("Service stopped.");
            }
            catch (Exception e) { Globals.LogError("Error in OnStop.\r\n\r\n" + e.ToString()); throw; }
        }

        /// <summary>
        /// System shutdown goes through ServiceBase.Stop, which leads to OnStop, so both use the
        /// same teardown path.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                Globals.LogDebug("OnShutdown called.");
                // Stop is the inherited ServiceBase method and not StopTimer.
                this.Stop();
            }
            catch (Exception e) { Globals.LogError("Error in OnShutdown.\r\n\r\n" + e.ToString()); throw; }
        }

        /// <summary>
        /// Called from OnStart after the host is open.
        /// </summary>
        private void StartTimer()
        {
            try
            {
                // The compare-and-swap below moves the gate only from -1 to 0, so calling this
                // while a tick is running (gate 1) leaves that tick's state alone.
                Globals.LogDebug("StartTimer called.");

                // turn on pulse
                Interlocked.CompareExchange(ref this.syncDoWork, 0, -1);

                // start timer
                this.tmrDoWork.Start();
            }
            catch (Exception e) { Globals.LogError("Error in StartTimer.\r\n\r\n" + e.ToString()); throw; }
        }

        /// <summary>
        /// Stops the timer before closing the gate. A tick that was already dispatched sees -1 and
        /// either returns at its gate or breaks at ShouldStop.
        /// </summary>
        private void StopTimer()
        {
            try
            {
                // Exchange, unlike a compare-and-swap, forces -1 even when a tick holds the gate
                // at 1, and that is what ShouldStop detects.
                Globals.LogDebug("StopTimer called.");

                // stop timer
                this.tmrDoWork.Stop();

                // turn off pulse
                Interlocked.Exchange(ref this.syncDoWork, -1);
            }
            catch (Exception e) { Globals.LogError("Error in StopTimer.\r\n\r\n" + e.ToString()); throw; }
        }

        /// <summary>
        /// Runs on a thread-pool thread each second. Only one caller at a time can move the gate
        /// from 0 to 1; any other tick, or any tick after a stop, returns without doing anything.
        /// </summary>
        protected void tmrDoWork_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // synchronize caller
            if (0 != Interlocked.CompareExchange(ref this.syncDoWork, 1, 0)) { return; }

            // The finally block below runs even on the early return for an empty list, so the gate
            // always goes back to 0 unless a stop set it to -1.
            try
            {
                // Set inside the try so that the finally is certain to clear it again.
                this.doingWork = true;

                // check for any work and get a (safe) work list
                KioWareInstance[] workList;
                // A snapshot is taken so the list lock is not held while processes are checked,
                // killed or started, and pipe calls can change the list meanwhile.
                lock (this.kwInstances)
                {
                    if (this.kwInstances.Count == 0) { return; }
                    workList = this.kwInstances.ToArray();
                }

                // do work on local list
                foreach (var kwi in workList)
                {
                    // Checked between instances, so a stop request waits for at most one
                    // instance's work.
                    if (ShouldStop) { break; }

                    // Removal is postponed until the instance lock is released, which keeps the
                    // lock order from instance lock to list lock out of this path.
                    bool removeInstance = false;
                    // The checks below run in order against the current state. One tick can chain
                    // several moves, for example a Running process found exited becomes Starting
                    // and is relaunched in the same pass.
                    lock (kwi)
                    {
                        try
                        {
                            // skip ignored instances
                            if (kwi.InstanceState == KioWareInstanceState.None) { continue; }

                            // check state of running or restarting instances
                            if (kwi.InstanceState == KioWareInstanceState.Running || kwi.InstanceState == KioWareInstanceState.Restarting)
                            {
                                // Can set the state to Starting, Remove or Hanging, and each of
                                // those is handled by the checks that follow.
                                this.CheckProcessState(kwi);
                            }

                            // handle hanging instances
                            if (kwi.InstanceState == KioWareInstanceState.Hanging)
                            {
                                // In a newly detected hang, the first kill attempt happens in this
                                // same tick because KillAttempts is still 0.
                                this.HandleProcessHanging(kwi);
                            }

                            // handle starting instances
                            if (kwi.InstanceState == KioWareInstanceState.Starting)
                            {
                                // Does nothing if NextStartAttemptMillis is still in the future.
                                this.StartProcessInSession(kwi);
                            }

                            // handle removing instances
                            if (kwi.InstanceState == KioWareInstanceState.Remove)
                            {
                                // Records are only removed here, after StartProcessInSession has
                                // given up or crash detection is off.
                                removeInstance = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one instance is logged and the loop moves on to the
                            // next one.
                            Globals.LogError(string.Format("Error while processing instance with PID '{0}' in session '{1}'.\r\n\r\n{2}",
                                kwi.ProcessId, kwi.SessionId, ex));
                        }
                    }

                    if (removeInstance)
                    {
                        lock (this.kwInstances)
                        {
                            // Removes by reference, so a record that ExitInstance already removed
                            // is simply not found.
                            this.kwInstances.Remove(kwi);
                        }
                    }
                }
            }
            catch (Exception ex) { Globals.LogError("Error in tmrDoWork_Elapsed.\r\n\r\n" + ex.ToString()); }
            finally
            {
                // Cleared before the gate is released, so OnStop never sees the gate free while
                // doingWork is still true.
                this.doingWork = false;

                // end synchronized access to caller
                Interlocked.CompareExchange(ref this.syncDoWork, 0, 1);
            }
        }

        /// <summary>
        /// The caller already holds the lock on kwi, and Monitor locks are re-entrant, so the
        /// nested lock here does not block.
        /// </summary>
        private void CheckProcessState(KioWareInstance kwi)
        {
            lock (kwi)
            {
                // Refresh discards cached process information so that HasExited reflects the
                // process's current state.
                kwi.Process.Refresh();
                if (kwi.Process.HasExited)
                {
                    // A restart request expects the process to exit, so only an exit that was not
                    // requested is logged as missing.
                    if (kwi.InstanceState != KioWareInstanceState.Restarting)
                    {
                        Globals.LogError(string.Format("Instance with PID '{0}' in session '{1}' is missing.",
                            kwi.ProcessId, kwi.SessionId));
                    }
                    // The restart is scheduled for now, which lets the timer relaunch the process
                    // later in the same pass. A process that was asked to restart is always
                    // relaunched, even when crash detection is off.
                    if (kwi.CrashDetectionEnabled || kwi.InstanceState == KioWareInstanceState.Restarting)
                    {
                        kwi.StartAttempts = 0;
                        // Stopwatch time now, so StartProcessInSession's time check passes at
                        // once.
                        kwi.NextStartAttemptMillis = this.swTimestamps.ElapsedMilliseconds;
                        kwi.InstanceState = KioWareInstanceState.Starting;
                    }
                    else
                    {
                        // With crash detection off, an unexpected exit drops the record on this
                        // tick.
                        kwi.InstanceState = KioWareInstanceState.Remove;
                    }
                }
                else if (kwi.HangTimeout != TimeSpan.Zero)
                {
                    // Example: with LastHBMillis 10000 and HangTimeout 30 s, the instance is
                    // declared hung once the clock passes 40000 ms. Fractional milliseconds in the
                    // timeout are rounded up. A zero timeout turns hang detection off.
                    if (this.swTimestamps.ElapsedMilliseconds > kwi.LastHBMillis + (Int64)Math.Ceiling(kwi.HangTimeout.TotalMilliseconds))
                    {
                        Globals.LogError(string.Format("Instance with PID '{0}' in session '{1}' is hanging.",
                            kwi.ProcessId, kwi.SessionId));
                        kwi.InstanceState = KioWareInstanceState.Hanging;
                    }
                }
            }
        }

        /// <summary>
        /// Kill sequence: the first attempt happens immediately, and at most two more follow, each
        /// 10 s after the one before. Ten seconds after the third attempt, the record is handed to
        /// Starting even if the process is still alive.
        /// </summary>
        private void HandleProcessHanging(KioWareInstance kwi)
        {
            lock (kwi)
            {
                // Re-checked under the lock because a pipe call may have changed the state after
                // the caller tested it.
                if (kwi.InstanceState != KioWareInstanceState.Hanging) { return; }

                // see if it exited right away
                kwi.Process.Refresh();
                // An exit seen here counts as a successful kill. NextStartAttemptMillis keeps its
                // current value, which after a successful start is 0, so the relaunch happens in
                // the same tick.
                if (kwi.Process.HasExited)
                {
                    kwi.InstanceState = KioWareInstanceState.Starting;
                    return;
                }

                // attempt to kill it
                if (kwi.KillAttempts == 0
                    || (kwi.KillAttempts < 3 && kwi.NextKillAttemptMillis <= this.swTimestamps.ElapsedMilliseconds))
                {
                    // Incremented before the kill call, so a kill that throws still uses up one of
                    // the three attempts.
                    ++kwi.KillAttempts;
                    kwi.NextKillAttemptMillis = this.swTimestamps.ElapsedMilliseconds + (10 * 1000);
                    // Terminates the whole process tree and passes 1 as an argument. Whether the
                    // kill worked is only learned on a later tick, through HasExited.
                    OS_Win.TerminateProcessTree(kwi.Process, 1);
                }
                else if (kwi.KillAttempts > 2 && kwi.NextKillAttemptMillis <= this.swTimestamps.ElapsedMilliseconds)
                {
                    // Reached only after 3 attempts and one more 10 s wait.
                    Globals.LogError(string.Format("Failed to terminate hanging instance with PID '{0}' in session '{1}' after 3 attempts; giving up.",
                        kwi.ProcessId, kwi.SessionId));
                    kwi.InstanceState = KioWareInstanceState.Starting;
                }
            }
        }

        /// <summary>
        /// Takes the instance lock explicitly so that the catch block can update retry fields while
        /// still holding it. The lock is re-entrant here because the timer already holds it.
        /// </summary>
        private void StartProcessInSession(KioWareInstance kwi)
        {
            Monitor.Enter(kwi);

            try
            {
                // Any other state means a pipe call has since re-registered or retired the
                // instance.
                if (kwi.InstanceState != KioWareInstanceState.Starting) { return; }
                // Enforces the 1 s back-off that the catch block below sets after a failed start.
                if (kwi.NextStartAttemptMillis > this.swTimestamps.ElapsedMilliseconds) { return; }

                Globals.LogInfo(string.Format("Attempting to start instace for PID '{0}' in session '{1}' with the following command line:\r\n\r\n{2}",
                    kwi.ProcessId, kwi.SessionId, kwi.CommandLine));

                // start it
                ++kwi.StartAttempts;
                // Launches in the instance's recorded session, under the user token and not as
                // SYSTEM.
                var proc = this.StartProcessInSession(kwi.SessionId, kwi.CommandLine, kwi.WorkingDirectory, false);

                // save it
                kwi.ProcessId = proc.Id;
                // The new PID replaces the old one, so later heartbeats must use the new PID.
                // Calls that still use the old PID no longer find this record.
                kwi.Process = proc;

                // update
                kwi.LastHBMillis = this.swTimestamps.ElapsedMilliseconds;
                kwi.InstanceState = KioWareInstanceState.Running;

                // All retry counters are cleared only after a successful launch.
                kwi.KillAttempts = 0;
                kwi.NextKillAttemptMillis = 0;

                kwi.StartAttempts = 0;
                kwi.NextStartAttemptMillis = 0;
            }
            catch (Exception e)
            {
                // StartAttempts is incremented before each try, so the tenth failure makes it 10
                // and the instance is dropped. With the 1 s back-off and 1 s ticks, that is about
                // ten seconds of retries.
                if (kwi.StartAttempts > 9)
                {
                    Globals.LogError(string.Format("Failed to start new instance for PID '{0}' in session '{1}' after 10 attempts; giving up.\r\n\r\n{2}",
                        kwi.ProcessId, kwi.SessionId, e));
                    kwi.InstanceState = KioWareInstanceState.Remove;
                }
                else
                {
                    Globals.LogError(string.Format("Failed to start new instance for PID '{0}' in session '{1}'.\r\n\r\n{2}",
                        kwi.ProcessId, kwi.SessionId, e));
                    // The next attempt is allowed no earlier than one second from now.
                    kwi.NextStartAttemptMillis = this.swTimestamps.ElapsedMilliseconds + 1000;
                }
            }
            finally
            {
                Monitor.Exit(kwi);
            }
        }

        /// <summary>
        /// Builds a process in another Windows session and returns a Process object for it. The
        /// caller owns that object and must dispose it. The native thread and process handles, the
        /// environment block and the token are all released in the outer finally block, whatever
        /// the outcome.
        /// </summary>
        private Process StartProcessInSession(Int32 sid, string cmdline, string workingdir, bool asSystem = false)
        {
            // All three native resources start empty, so the finally block frees only what was
            // actually acquired.
            IntPtr hProcessToken = IntPtr.Zero;
            IntPtr hEnvironment = IntPtr.Zero;
            var pi = new OS_Win.PROCESS_INFORMATION();

            try
            {
                // get token
                try { hProcessToken = (asSystem ? this.GetSystemAccessTokenFromSessionId(sid) : OS_Win.WTSQueryUserToken(sid)); }
                catch (Exception e)
                {
                    // A token API that cannot be loaded is treated as "no token" and leads to the
                    // token-less CreateProcess branch below. Any other failure is rethrown.
                    if (e is DllNotFoundException || e is MissingMethodException || e is EntryPointNotFoundException)
                    {
                        hProcessToken = IntPtr.Zero;
                        Globals.LogWarning(string.Format("Unable to get user primary access token for session {0}.\r\n\r\n{1}.", sid, e));
                    }
                    else { throw; }
                }

                // get environment
                hEnvironment = OS_Win.CreateEnvironmentBlock(hProcessToken, false);

                // setup startup info struct
                var si = new OS_Win.STARTUPINFO();
                // The native API requires cb to hold the structure size.
                si.cb = Marshal.SizeOf(si);
                // Places the new process on the interactive window station's default desktop, so
                // it is visible to the session's user.
                si.lpDesktop = @"WinSta0\Default";

                // start it
                bool lockTaken = false;
                try
                {
                    // Waits at most 5 s for the registration lock and then fails with an
                    // exception. In the timer path this counts as a start failure and is retried.
                    Monitor.TryEnter(this.registerLock, (5 * 1000), ref lockTaken);
                    if (!lockTaken)
                    {
                        throw new SynchronizationLockException("Failed to aquire registration lock.");
                    }

                    // Changes the current directory of the whole service process. Holding
                    // registerLock keeps concurrent launches from racing on it.
                    Directory.SetCurrentDirectory(workingdir);
                    if (hProcessToken != IntPtr.Zero)
                    {
                        // The environment block from CreateEnvironmentBlock is Unicode, so
                        // CREATE_UNICODE_ENVIRONMENT has to be passed along with it.
                        if (!OS_Win.CreateProcessAsUser(hProcessToken, null, cmdline, IntPtr.Zero, IntPtr.Zero, false, OS_Win.CREATE_UNICODE_ENVIRONMENT,
                            hEnvironment, workingdir, ref si, out pi))
                        {
                            // The parameterless Win32Exception picks up the last Win32 error set
                            // by the failed call.
                            throw new System.ComponentModel.Win32Exception();
                        }
                    }
                    else
                    {
                        // Fallback when no token could be obtained. The process is created in the
                        // service's own security context.
                        if (!OS_Win.CreateProcess(null, cmdline, IntPtr.Zero, IntPtr.Zero, false, OS_Win.CREATE_UNICODE_ENVIRONMENT,
                            hEnvironment, workingdir, ref si, out pi))
                        {
                            // Same last-error reporting as in the branch above.
                            throw new System.ComponentModel.Win32Exception();
                        }
                    }

                    // Opens a managed Process for the new PID before the native handles are closed
                    // in the finally block.
                    return Process.GetProcessById(pi.dwProcessId);
                }
                finally { if (lockTaken) { Monitor.Exit(this.registerLock); } }
            }
            finally
            {
                // release process handles
                if (pi.hThread != IntPtr.Zero) { OS_Win.CloseHandle(pi.hThread); }
                // Closing these handles does not affect the new process or the Process object
                // returned above.
                if (pi.hProcess != IntPtr.Zero) { OS_Win.CloseHandle(pi.hProcess); }

                // release environment
                if (hEnvironment != IntPtr.Zero) { OS_Win.DestroyEnvironmentBlock(hEnvironment); }

                // release token
                if (hProcessToken != IntPtr.Zero) { OS_Win.CloseHandle(hProcessToken); }
            }
        }

        /// <summary>
        /// Borrows the token of the winlogon process in the target session, so the launched process
        /// runs as SYSTEM inside that user's session.
        /// </summary>
        private IntPtr GetSystemAccessTokenFromSessionId(int sid)
        {
            // to get SYSTEM token, winlogon must be running in the user's session and this service
            // must have privileges to access its process
            var procs = Process.GetProcessesByName("winlogon").Where(proc => proc.SessionId == sid).ToArray();
            // Fails when the session has no winlogon, for example an ID that is not a valid
            // session.
            if (procs.Length < 1)
            {
                // The exception propagates to the pipe caller of ExecuteCommandLine.
                throw new Exception("Couldn't find a winlogon process in the specified session id.");
            }

            // get the access token from the process
            return OS_Win.OpenProcessToken(procs[0], (TokenAccessLevels.AssignPrimary | TokenAccessLevels.Duplicate | TokenAccessLevels.Query));
        }

        /// <summary>
        /// Used only by ExitInstance, which already holds the list lock. Returns the first live
        /// match, or -1.
        /// </summary>
        private int GetInstanceIndexByPID(int pid)
        {
            lock (this.kwInstances)
            {
                for (int i=0; i < this.kwInstances.Count; ++i)
                {
                    // The lock order here is list first, then instance. The timer path takes the
                    // list lock only after it has released the instance lock.
                    var kwi = this.kwInstances[i];
                    lock (kwi)
                    {
                        // Records in None or Remove are invisible to every pipe lookup, even
                        // though they may still be in the list.
                        if (kwi.ProcessId == pid
                            && kwi.InstanceState != KioWareInstanceState.None
                            && kwi.InstanceState != KioWareInstanceState.Remove)
                        {
                            return i;
                        }
                    }
                }
                // -1 means there is no live instance with this PID.
                return -1;
            }
        }

        /// <summary>
        /// Same match rule as GetInstanceIndexByPID, but returns the record itself, or null.
        /// </summary>
        private KioWareInstance GetInstanceByPID(int pid)
        {
            lock (this.kwInstances)
            {
                foreach (var kwi in this.kwInstances)
                {
                    lock (kwi)
                    {
                        if (kwi.ProcessId == pid
                            && kwi.InstanceState != KioWareInstanceState.None
                            && kwi.InstanceState != KioWareInstanceState.Remove)
                        {
                            // With duplicate PIDs, the first live record in list order wins.
                            return kwi;
                        }
                    }
                }
                // Callers treat null as an unknown or retired PID.
                return null;
            }
        }

        #region IClientMonSvc members (needed to satisfy contract)

        /// <summary>
        /// Reports the constant from SVNINFO.
        /// </summary>
        int IClientMonSvc.GetSVNRevision() { return SVNINFO.RevisionNumber; }

        /// <summary>
        /// Counts only live records, so retired entries still in the list are not counted. Both
        /// registration and exit return this value.
        /// </summary>
        int IClientMonSvc.GetInstanceCount()
        {
            lock (this.kwInstances)
            {
                // Also called from RegisterInstance and ExitInstance while they hold the list
                // lock, and re-entrancy lets that work.
                int count = 0;
                foreach (var kwi in this.kwInstances)
                {
                    lock (kwi)
                    {
                        if (kwi.InstanceState != KioWareInstanceState.None && kwi.InstanceState != KioWareInstanceState.Remove)
                        {
                            ++count;
                        }
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Takes the list lock and then registerLock, so a registration cannot overlap a process
        /// launch. A PID already registered and live is updated in place and not added twice.
        /// </summary>
        int IClientMonSvc.RegisterInstance(int processId, int sessionId, string commandLine,
            string workingDir, bool crashDetect, TimeSpan hangTimeout)
        {
            // synchronize instance list access
            lock (this.kwInstances)
            {
                // lock registration lock so only one Process::Start() happens at a time
                var registerLockTaken = Monitor.TryEnter(this.registerLock, (5 * 1000));

                // If the 5 s wait for registerLock fails, the client gets a fault and nothing is
                // registered.
                try
                {
                    if (!registerLockTaken)
                    {
                        throw new SynchronizationLockException("Failed to aquire registration lock.");
                    }

                    // A record in None or Remove with this PID is not matched, so a new record is
                    // added next to it.
                    var kwi = this.GetInstanceByPID(processId);
                    if (kwi == null)
                    {
                        // create
                        kwi = new KioWareInstance(processId, sessionId, commandLine, workingDir, crashDetect, hangTimeout);
                        // The heartbeat clock starts at registration, and that starts the
                        // HangTimeout window.
                        kwi.LastHBMillis = this.swTimestamps.ElapsedMilliseconds;
                        kwi.InstanceState = KioWareInstanceState.Running;
                        // The timer picks up the new record on its next snapshot.
                        this.kwInstances.Add(kwi);

                        Globals.LogInfo(string.Format("New instance registered with PID '{0}' in session '{1}' using the following command line:\r\n\r\n{2}",
                            kwi.ProcessId, kwi.SessionId, kwi.CommandLine));
                    }
                    else
                    {
                        // update
                        lock (kwi)
                        {
                            // A re-registration replaces every setting and clears all retry state.
                            // An instance that was Hanging, Restarting or Starting goes straight
                            // back to Running.
                            kwi.ProcessId = processId;
                            kwi.SessionId = sessionId;
                            kwi.CommandLine = commandLine;
                            kwi.WorkingDirectory = workingDir;
                            kwi.CrashDetectionEnabled = crashDetect;
                            kwi.HangTimeout = hangTimeout;
                            kwi.LastHBMillis = this.swTimestamps.ElapsedMilliseconds;
                            kwi.InstanceState = KioWareInstanceState.Running;

                            kwi.KillAttempts = 0;
                            kwi.NextKillAttemptMillis = 0;

                            kwi.StartAttempts = 0;
                            kwi.NextStartAttemptMillis = 0;

                            // refresh process object
                            kwi.Process.Dispose();
                            kwi.Process = Process.GetProcessById(kwi.ProcessId);
                        }
                    }

                    // update stats
                    return ((IClientMonSvc)this).GetInstanceCount();
                }
                finally
                {
                    // Released only if it was acquired, so a timed-out wait does not call Exit.
                    if (registerLockTaken) { Monitor.Exit(this.registerLock); }
                }
            }
        }

        /// <summary>
        /// Returns false for unknown or retired PIDs, which tells the client it is not being
        /// monitored.
        /// </summary>
        bool IClientMonSvc.HeartbeatInstance(int processId)
        {
            var kwi = this.GetInstanceByPID(processId);
            if (kwi == null) { return false; }

            lock (kwi)
            {
                // Only the timestamp moves. A Hanging or Starting state is not changed by a late
                // heartbeat.
                kwi.LastHBMillis = this.swTimestamps.ElapsedMilliseconds;
            }

            return true;
        }

        /// <summary>
        /// Asks the timer to relaunch the process once it exits. The process itself is not stopped
        /// here.
        /// </summary>
        bool IClientMonSvc.RestartInstance(int processId)
        {
            var kwi = this.GetInstanceByPID(processId);
            if (kwi == null) { return false; }

            lock (kwi)
            {
                // Resetting the heartbeat gives the process a full HangTimeout to exit. If it is
                // still alive after that, the hang path kills it.
                kwi.InstanceState = KioWareInstanceState.Restarting;
                kwi.LastHBMillis = this.swTimestamps.ElapsedMilliseconds;
            }

            // Reads the fields after the lock is released, for the log line only.
            Globals.LogInfo(string.Format("Restarting instance with PID '{0}' in session '{1}'.",
                kwi.ProcessId, kwi.SessionId));

            return true;
        }

        /// <summary>
        /// Removes a live record and retires it, so the process's exit is not treated as a crash.
        /// It returns the remaining live count.
        /// </summary>
        int IClientMonSvc.ExitInstance(int processId)
        {
            lock (this.kwInstances)
            {
                // Re-enters the list lock this method already holds.
                int idx = this.GetInstanceIndexByPID(processId);
                var kwi = (idx != -1) ? this.kwInstances[idx] : null;

                if (idx != -1) { this.kwInstances.RemoveAt(idx); }

                if (kwi != null)
                {
                    // Retiring the record marks it None. A timer snapshot that still holds the
                    // object then skips it and does not relaunch it.
                    kwi.Process.Dispose();
                    kwi.InstanceState = KioWareInstanceState.None;

                    Globals.LogInfo(string.Format("Authorized exit of instance with PID '{0}' in session '{1}'.",
                        kwi.ProcessId, kwi.SessionId));
                }

                // The result is the same whether or not the PID was found.
                return ((IClientMonSvc)this).GetInstanceCount();
            }
        }

        /// <summary>
        /// Runs an arbitrary command line in a registered instance's session, optionally as SYSTEM,
        /// and returns the new process's PID. It does not track that process.
        /// </summary>
        int IClientMonSvc.ExecuteCommandLine(Int32 processId, string commandLine, string workingDir, bool asSystem)
        {
            var kwi = this.GetInstanceByPID(processId);
            if (kwi == null)
            {
                // Only a currently live registered PID may use this, because the target session
                // comes from its record.
                throw new ArgumentException("Invalid KioWare Client process id provided.", "processId");
            }

            lock (kwi)
            {
                // Holding the instance lock keeps its SessionId stable during the launch. The
                // launch itself is serialized by registerLock.
                var proc = this.StartProcessInSession(kwi.SessionId, commandLine, workingDir, asSystem);
                int externalProcessId = proc.Id;
                // Only the PID is kept. The managed Process object is released at once.
                proc.Dispose();

                return externalProcessId;
            }
        }

        /// <summary>
        /// Adds the entry unless one with the same KWID is already queued. When the queue is over
        /// 500 entries, the oldest entries are dropped.
        /// </summary>
        void IClientMonSvc.EnqueueUrgentEventLog(KioWareServer.SendEventLogTask.EventLogEntry entry)
        {
            bool lockTaken = false;
            try
            {
                this.urgentEventLock.Enter(ref lockTaken);

                var kwid = entry.KWID;
                // Duplicate KWIDs are silently ignored, so the entry already queued is the one
                // that is kept.
                if (this.urgentEventQueue.Any(ele => kwid == ele.KWID)) { return; }

                this.urgentEventQueue.Enqueue(entry);
                // Example: entry 501 is added, Count becomes 501, and one Dequeue removes the
                // oldest, leaving 500.
                while (this.urgentEventQueue.Count > 500) { this.urgentEventQueue.Dequeue(); }
            }
            finally { if (lockTaken) { this.urgentEventLock.Exit(false); } }
        }

        /// <summary>
        /// Lets a consumer read the oldest entry without removing it. It returns false and null
        /// when the queue is empty.
        /// </summary>
        bool IClientMonSvc.TryPeekUrgentEventLog(out KioWareServer.SendEventLogTask.EventLogEntry entry)
        {
            bool lockTaken = false;
            try
            {
                this.urgentEventLock.Enter(ref lockTaken);

                if (this.urgentEventQueue.Count < 1) { entry = null; return false; }

                entry = this.urgentEventQueue.Peek();
                return true;              
            }
            finally { if (lockTaken) { this.urgentEventLock.Exit(false); } }
        }

        /// <summary>
        /// Removes and returns the oldest entry. Together with the peek method, this lets a
        /// consumer remove an entry only after it has handled it.
        /// </summary>
        bool IClientMonSvc.TryDequeueUrgentEventLog(out KioWareServer.SendEventLogTask.EventLogEntry entry)
        {
            bool lockTaken = false;
            try
            {
                this.urgentEventLock.Enter(ref lockTaken);

                if (this.urgentEventQueue.Count < 1) { entry = null; return false; }

                entry = this.urgentEventQueue.Dequeue();
                return true;            
            }
            finally { if (lockTaken) { this.urgentEventLock.Exit(false); } }
        }

        #endregion

        /// <summary>
        /// Releases the designer container and then the base service resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null)) { this.components.Dispose(); }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
