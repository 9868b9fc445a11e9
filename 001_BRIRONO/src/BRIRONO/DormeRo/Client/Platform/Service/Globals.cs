/*
 * Holds the service's fixed identity strings and event-log names, and sends its log calls through
 * one event source. The static constructor opens that source before any member is first used, so
 * every Log helper writes through it. Debug output is switched off.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
    internal static class Globals
    {
        internal const string ServiceName = "KWCPSvc";
        internal const string DisplayName = "KioWare Client Service";
        internal const string Description = "Provides support for the KioWare client platform.";
        internal const string EventLogName = "KW Platform";
        internal const string EventLogSource = "KioWare Client Service";
        /// <summary>
        /// These are the event source names for the client's components; the first entry reuses
        /// ServiceName instead of repeating the text.
        /// </summary>
        internal static readonly string[] EventLogSources =
        {
            Globals.ServiceName,
            "KioWare Client",
            "KioWare Client Service",
            "KioWare Client Config",
            "KioWare Client Hook Runner",
            "KioWare Client Service Session App",
        };

        static Globals() { Log._Open(EventLogSource); }

        internal static bool DebugEnabled { get { return false; } }

        internal static void LogError(string Message) { Log.Err(EventLogSource, Message, null); }
        internal static void LogWarning(string Message) { Log.Warn(EventLogSource, Message, null); }
        internal static void LogInfo(string Message) { Log.Info(EventLogSource, Message, null); }
        internal static void LogDebug(string Message)
        {
            // DebugEnabled always returns false, so debug messages return here and never reach the
            // log.
            if (!DebugEnabled) { return; }
            Log.Diag(EventLogSource, ("DEBUG::" + Message), null);
        }
    }
}
