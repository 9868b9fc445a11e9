/*
 * Writes messages to the Windows event log under a source name, with an optional throttle deciding
 * for each call whether the entry is written. Every public level method funnels into the
 * five-argument _Log. Left-out arguments become the default source set by _Open and
 * LogCategory.Normal. The throttles share ThrottleBase, which passes log types outside its mask
 * and otherwise defers to a subclass rule: a fixed count until reset, a cap per time window, or a
 * minimum gap after each entry. Write failures are swallowed, so a failed write does not reach the
 * caller.
 */
using BRIRONO.DormeRo.Client.Platform.Service;
using BRIRONO.Shared.UtilityLib;
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Threading;
using System.Web.SessionState;
using System.Security.Cryptography;
using System.DirectoryServices;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.Logging
{
    internal static class Log
    {
        /// <summary>
        /// Source used by every overload without a src argument; null until _Open sets it.
        /// </summary>
        public static string _defLogSrc;

        public static void _Open(string defaultLogSrc)
        {
            _defLogSrc = defaultLogSrc;
        }

        /// <summary>
        /// The throttle is consulted first, and a passing TrySet counts the entry even if the write
        /// then fails. The type is mapped by the first flag found in the order Err, Warn, then
        /// Information. So DiagErr is written as Error and Diag, which is Diag|Info, as
        /// Information. Diag entries are also sent to an attached debugger.
        /// </summary>
        private static void _Log(LogType t, string src, string msg, LogCategory eventId, IThrottle tl)
        {
            if (tl != null)
                if (!tl.TrySet(t))
                    return;

            try
            {
                EventLogEntryType logType;
                if (t.HasFlag(LogType.Err))
                    logType = EventLogEntryType.Error;
                else if (t.HasFlag(LogType.Warn))
                    logType = EventLogEntryType.Warning;
                else
                    logType = EventLogEntryType.Information;

                // The event id is the numeric value of the LogCategory.
                EventLog.WriteEntry(src, msg, logType, (int)eventId);

                if (t.HasFlag(LogType.Diag))
                    System.Diagnostics.Debugger.Log(0, src, msg);
            }
            catch (Exception)
            {
            }
        }

        private static void _Log(LogType t, string msg, LogCategory eventId = LogCategory.Normal, IThrottle tl = null)
        {
            _Log(t, _defLogSrc, msg, eventId, tl);
        }

        /// <summary>
        /// Each level has four overloads like these. A null throttle means the entry is always
        /// attempted.
        /// </summary>
        public static void Info(string src, string msg, LogCategory eventId, IThrottle tl = null)
        {
            _Log(LogType.Info, src, msg, eventId, tl);
        }
        public static void Info(string src, string msg, IThrottle tl = null)
        {
            Info(src, msg, LogCategory.Normal, tl);
        }
        public static void Info(string msg, LogCategory eventId, IThrottle tl = null)
        {
            Info(_defLogSrc, msg, eventId, tl);
        }
        public static void Info(string msg, IThrottle tl = null)
        {
            Info(_defLogSrc, msg, LogCategory.Normal, tl);
        }

        public static void Warn(string src, string msg, LogCategory eventId, IThrottle tl = null)
        {
            _Log(LogType.Warn, src, msg, eventId, tl);
        }
        public static void Warn(string src, string msg, IThrottle tl = null)
        {
            Warn(src, msg, LogCategory.Normal, tl);
        }
        public static void Warn(string msg, LogCategory eventId, IThrottle tl = null)
        {
            Warn(_defLogSrc, msg, eventId, tl);
        }
        public static void Warn(string msg, IThrottle tl = null)
        {
            Warn(_defLogSrc, msg, LogCategory.Normal, tl);
        }

        public static void Err(string src, string msg, LogCategory eventId, IThrottle tl = null)
        {
            _Log(LogType.Err, src, msg, eventId, tl);
        }
        public static void Err(string src, string msg, IThrottle tl = null)
        {
            Err(src, msg, LogCategory.Normal, tl);
        }
        public static void Err(string msg, LogCategory eventId, IThrottle tl = null)
        {
            Err(_defLogSrc, msg, eventId, tl);
        }
        public static void Err(string msg, IThrottle tl = null)
        {
            Err(_defLogSrc, msg, LogCategory.Normal, tl);
        }

        public static void Diag(string src, string msg, LogCategory eventId, IThrottle tl = null)
        {
            // Diag adds the Info flag, so the event log records it as Information while _Log also
            // sends it to the debugger.
            _Log(LogType.Diag | LogType.Info, src, msg, eventId, tl);
        }
        public static void Diag(string src, string msg, IThrottle tl = null)
        {
            Diag(src, msg, LogCategory.Normal, tl);
        }
        public static void Diag(string msg, LogCategory eventId, IThrottle tl = null)
        {
            Diag(_defLogSrc, msg, eventId, tl);
        }
        public static void Diag(string msg, IThrottle tl = null)
        {
            Diag(_defLogSrc, msg, LogCategory.Normal, tl);
        }

        public static void DiagWarn(string src, string msg, LogCategory eventId, IThrottle tl = null)
        {
            _Log(LogType.Diag | LogType.Warn, src, msg, eventId, tl);
        }
        public static void DiagWarn(string src, string msg, IThrottle tl = null)
        {
            DiagWarn(src, msg, LogCategory.Normal, tl);
        }
        public static void DiagWarn(string msg, LogCategory eventId, IThrottle tl = null)
        {
            DiagWarn(_defLogSrc, msg, eventId, tl);
        }
        public static void DiagWarn(string msg, IThrottle tl = null)
        {
            DiagWarn(_defLogSrc, msg, LogCategory.Normal, tl);
        }

        public static void DiagErr(string src, string msg, LogCategory eventId, IThrottle tl = null)
        {
            _Log(LogType.Diag | LogType.Err, src, msg, eventId, tl);
        }
        public static void DiagErr(string src, string msg, IThrottle tl = null)
        {
            DiagErr(src, msg, LogCategory.Normal, tl);
        }
        public static void DiagErr(string msg, LogCategory eventId, IThrottle tl = null)
        {
            DiagErr(_defLogSrc, msg, eventId, tl);
        }
        public static void DiagErr(string msg, IThrottle tl = null)
        {
            DiagErr(_defLogSrc, msg, LogCategory.Normal, tl);
        }

        public abstract class ThrottleBase : IThrottle
        {
            /// <summary>
            /// Log types with no bit in this mask bypass the subclass rule in CanLog.
            /// </summary>
            public LogType LogTypeMask { get; private set; }
            private long _TrySetFailCount;
            /// <summary>
            /// Counts TrySet rejections since the last successful TrySet or Reset.
            /// </summary>
            public long FailCount { [MethodImpl(MethodImplOptions.Synchronized)] get { return Interlocked.Read(ref this._TrySetFailCount); } }

            public ThrottleBase(LogType logTypeMask)
            {
                this._TrySetFailCount = 0;
                this.LogTypeMask = logTypeMask;
            }

            /// <summary>
            /// A rejection only raises the failure count. A pass clears that count and lets DoSet
            /// record the entry. Types outside the mask also pass through DoSet, so they still feed
            /// the rule. For example, a SimpleThrottle masked to Err lets a Warn through, and that
            /// Warn pushes back the next allowed Err.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public bool TrySet(LogType t)
            {
                if (!this.CanLog(t))
                {
                    Interlocked.Increment(ref this._TrySetFailCount);
                    return false;
                }

                Interlocked.Exchange(ref this._TrySetFailCount, 0);
                this.DoSet();

                return true;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            public void Reset()
            {
                Interlocked.Exchange(ref this._TrySetFailCount, 0);
                this.DoReset();
            }

            /// <summary>
            /// Synchronized methods lock the throttle instance, so TrySet, Reset and CanLog run one
            /// at a time per throttle, and the Do* calls run inside that lock.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public bool CanLog(LogType t)
            {
                if ((this.LogTypeMask & t) == 0)
                    return true;

                return this.DoCanLog(t);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            protected abstract void DoSet();

            [MethodImpl(MethodImplOptions.Synchronized)]
            protected abstract void DoReset();

            [MethodImpl(MethodImplOptions.Synchronized)]
            protected abstract bool DoCanLog(LogType t);
        }

        /// <summary>
        /// Passes maxLogs entries, then rejects masked types until Reset. With maxLogs 1, the first
        /// check sees 1 &gt; 0 and passes, DoSet makes the counter 1, and the next check 1 &gt; 1
        /// fails.
        /// </summary>
        public class ManualThrottle : ThrottleBase
        {
            private long counter;
            private int maxlogs;

            public ManualThrottle(int maxLogs = 1, LogType logTypeMask = LogType.Info | LogType.Warn | LogType.Err | LogType.Diag)
                : base(logTypeMask)
            {
                // Values below 1 are raised to 1, so at least one entry is written.
                if (maxLogs < 1)
                    maxLogs = 1;
                this.maxlogs = maxLogs;
                this.counter = 0;
            }

            protected override void DoSet()
            {
                Interlocked.Increment(ref this.counter);
            }

            protected override void DoReset()
            {
                Interlocked.Exchange(ref this.counter, 0);
            }

            protected override bool DoCanLog(LogType t)
            {
                return this.maxlogs > Interlocked.Read(ref this.counter);
            }
        }

        public class SlidingThrottle : ThrottleBase
        {
            private int LogThrottleSec;
            private CircularBuffer<long> logHistory;
            /// <summary>
            /// SpinLock is a struct, so this field must not be readonly, or each Enter would work
            /// on a copy.
            /// </summary>
            private SpinLock logHistoryLock;
            private byte MaxLogsPerInterval;

            public SlidingThrottle(byte maxLogsPerInterval = 10, int throttleSec = 10, LogType logTypeMask = LogType.Info | LogType.Warn | LogType.Err | LogType.Diag)
                : base(logTypeMask)
            {
                // Raised to at least 2, and the buffer is created with this same capacity.
                if (maxLogsPerInterval < 2)
                    maxLogsPerInterval = 2;

                MaxLogsPerInterval = maxLogsPerInterval;
                LogThrottleSec = throttleSec;
                logHistory = new CircularBuffer<long>(maxLogsPerInterval);
                logHistoryLock = new SpinLock();
            }

            protected override void DoSet()
            {
                bool gotLock = false;
                try
                {
                    logHistoryLock.Enter(ref gotLock);
                    logHistory.Add(Globals.GetProcUptimeMs());
                }
                finally
                {
                    if (gotLock)
                        logHistoryLock.Exit();
                }
            }

            protected override void DoReset()
            {
                bool gotLock = false;
                try
                {
                    logHistoryLock.Enter(ref gotLock);
                    logHistory.Clear();
                }
                finally
                {
                    if (gotLock)
                        logHistoryLock.Exit();
                }
            }

            /// <summary>
            /// Passes while fewer than MaxLogsPerInterval timestamps are stored. After that, it
            /// passes only if more than LogThrottleSec * 1000 ms have gone by since the timestamp
            /// at index 0. With the defaults of 10 entries and 10 s, once ten are stored, a check
            /// at 12,000 ms passes when index 0 holds 1,500 (a gap of 10,500) and fails when it
            /// holds 3,000.
            /// </summary>
            protected override bool DoCanLog(LogType t)
            {
                bool gotLock = false;
                try
                {
                    logHistoryLock.Enter(ref gotLock);

                    if (logHistory.Count < MaxLogsPerInterval)
                        return true;

                    long val = Globals.GetProcUptimeMs();
                    long oldestLogVal = logHistory[0];
                    if ((val - oldestLogVal) > (LogThrottleSec * 1000))
                        return true;

                    return false;
                }
                finally
                {
                    if (gotLock)
                        logHistoryLock.Exit();
                }
            }
        }

        /// <summary>
        /// After each written entry, blocks masked types until LogThrottleSec seconds of process
        /// uptime have passed. With the 300-second default, an entry at 5,000 ms sets the next
        /// allowed time to 305,000 ms.
        /// </summary>
        public class SimpleThrottle : ThrottleBase
        {
            public int LogThrottleSec { get; set; }
            public long NextLogTimeValMs { get; set; }

            public SimpleThrottle(int throttleSec = 300, LogType logTypeMask = LogType.Info | LogType.Warn | LogType.Err | LogType.Diag)
                : base(logTypeMask)
            {
                LogThrottleSec = throttleSec;
                NextLogTimeValMs = 0;
            }

            protected override void DoSet()
            {
                NextLogTimeValMs = Globals.GetProcUptimeMs() + (LogThrottleSec * 1000);
            }

            protected override void DoReset()
            {
                NextLogTimeValMs = 0;
            }

            protected override bool DoCanLog(LogType t)
            {
                // 0 means nothing has been logged since creation or Reset, so the first entry
                // always passes.
                if (NextLogTimeValMs == 0)
                    return true;

                return Globals.GetProcUptimeMs() >= NextLogTimeValMs;
            }
        }

        /// <summary>
        /// Contract that _Log takes; TrySet both checks an entry and records it when it passes.
        /// </summary>
        public interface IThrottle
        {
            LogType LogTypeMask { get; }
            long FailCount { get; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            bool TrySet(LogType t);

            [MethodImpl(MethodImplOptions.Synchronized)]
            void Reset();

            [MethodImpl(MethodImplOptions.Synchronized)]
            bool CanLog(LogType t);
        }
    }
}
