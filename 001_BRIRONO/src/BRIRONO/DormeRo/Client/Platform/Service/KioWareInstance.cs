/*
 * Tracks one launched client process so the service can watch it and restart it. It keeps the
 * process's identity, its launch settings, the last heartbeat time, and retry counters for
 * stopping and starting it. The constructor looks the process up by id and resets every timing and
 * attempt field to zero, with state None.
 */
using System;
using System.Diagnostics;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
    internal class KioWareInstance
    {
        public Int32 ProcessId { get; set; }
        public Process Process { get; set; }

        public Int32 SessionId { get; set; }

        public string CommandLine { get; set; }
        public string WorkingDirectory { get; set; }

        public TimeSpan HangTimeout { get; set; }
        public bool CrashDetectionEnabled { get; set; }

        public Int64 LastHBMillis { get; set; }

        public Int32 KillAttempts { get; set; }
        public Int64 NextKillAttemptMillis { get; set; }

        public Int32 StartAttempts { get; set; }
        public Int64 NextStartAttemptMillis { get; set; }

        public KioWareInstanceState InstanceState { get; set; }

        public KioWareInstance(Int32 processId, Int32 sessionId, string commandLine,
            string workingDir, bool crashDetect, TimeSpan hangTimeout)
        {
            this.ProcessId = processId;
            // Process.GetProcessById throws ArgumentException when no process with that id is
            // running, so building an instance for a process that has already exited fails.
            this.Process = Process.GetProcessById(processId);

            this.SessionId = sessionId;

            this.CommandLine = commandLine;
            this.WorkingDirectory = workingDir;

            this.CrashDetectionEnabled = crashDetect;
            this.HangTimeout = hangTimeout;

            this.LastHBMillis = 0;

            this.KillAttempts = 0;
            this.NextKillAttemptMillis = 0;

            this.StartAttempts = 0;
            this.NextStartAttemptMillis = 0;

            this.InstanceState = KioWareInstanceState.None;
        }
    }
}
