/*
 * Holds a lease id together with an expiry measured on the Globals process-uptime clock rather
 * than on wall-clock time.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.LicenseServer
{
    internal class KwlsLease
    {
        public Guid LeaseId { get; private set; }
        public TimeSpan TTL { get; private set; }
        private long ExpiresMs { get; set; }

        public bool IsValid() { return IsValid(TimeSpan.Zero); }
        /// <summary>
        /// Asks whether the lease outlives now plus offset; for example, a 120-minute lease checked
        /// with a 5-minute offset fails during its last 5 minutes.
        /// </summary>
        public bool IsValid(TimeSpan offset)
        {
            var offsetms = (long)Math.Round(offset.TotalMilliseconds, 0);
            return ExpiresMs > Globals.GetProcUptimeMs() + offsetms;
        }

        public KwlsLease(Guid lid, TimeSpan ttl)
        {
            LeaseId = lid;
            TTL = ttl;
            ExpiresMs = Globals.GetProcUptimeMs() + (long)Math.Round(ttl.TotalMilliseconds, 0);
        }

        public override string ToString()
        {
            return LeaseId.ToString();
        }
    }
}
