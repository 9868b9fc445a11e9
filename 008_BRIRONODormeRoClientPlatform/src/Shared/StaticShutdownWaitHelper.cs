/*
 * Adapts five delegates to IShutdownWait, so that a component without a class of its own can still
 * be waited on and stopped during shutdown. Each interface member is implemented explicitly and
 * invokes its delegate on every access, so values are read fresh each time and not cached.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal class StaticShutdownWaitHelper : IShutdownWait
    {
        private readonly Func<string> GetDescription;
        private readonly Func<bool> GetIsRunning;
        private readonly Action Shutdown;
        private readonly Func<TimeSpan> GetMinWaitTime;
        private readonly Action Kill;

        public StaticShutdownWaitHelper(Func<string> getDescription, Func<bool> getIsRunning, Action shutdown, Func<TimeSpan> getMinWaitTime, Action kill)
        {
            // All five delegates are required, so a missing one fails here at construction rather
            // than at the first interface call.
            if (getDescription == null) throw new ArgumentNullException("getDescription");
            if (getIsRunning == null) throw new ArgumentNullException("getIsRunning");
            if (shutdown == null) throw new ArgumentNullException("shutdown");
            if (getMinWaitTime == null) throw new ArgumentNullException("getMinWaitTime");
            if (kill == null) throw new ArgumentNullException("kill");

            GetDescription = getDescription;
            GetIsRunning = getIsRunning;
            Shutdown = shutdown;
            GetMinWaitTime = getMinWaitTime;
            Kill = kill;
        }

        string IShutdownWait.Description { get { return GetDescription(); } }

        bool IShutdownWait.IsRunning { get { return GetIsRunning(); } }

        /// <summary>
        /// The explicit implementation lets the private fields Shutdown and Kill share their names
        /// with the interface methods without clashing.
        /// </summary>
        void IShutdownWait.Shutdown() { Shutdown(); }

        TimeSpan IShutdownWait.MinWaitTime { get { return GetMinWaitTime(); } }

        void IShutdownWait.Kill() { Kill(); }
    }
}
