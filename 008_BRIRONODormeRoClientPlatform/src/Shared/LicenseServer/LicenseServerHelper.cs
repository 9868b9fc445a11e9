/*
 * Talks to the lease server through KwlsWebClient and keeps the current lease id in a data file
 * for each session. The version, request, renew and release calls each build a fresh
 * LicenseLeaseRequest from settings, the cached machine SID and the current lease id. Each one
 * posts the request to a URL built from the configured base, and GetLicenseLeaseResponse throws on
 * any result other than success. CurrentLease is the shared state: it is read from the file once
 * and then served from memory, each set writes or deletes the file, and a recursive reader-writer
 * lock guards it.
 */
namespace BRIRONO.DormeRo.Client.Platform.Shared.LicenseServer
{
    using BRIRONO.DormeRo.Licensing;
    using System;
    using System.DirectoryServices;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;

    using Log = BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log;

    internal static class LicenseServerHelper
    {
        /// <summary>
        /// Reads MachineSettings.Current on every access instead of keeping a copy.
        /// </summary>
        private static MachineSettings.LicenseInfo LicenseInfo { get { return MachineSettings.Current.licenseInfo; } }

        /// <summary>
        /// Recursion is required because HasValidLease holds the read lock while the CurrentLease
        /// getter takes it again.
        /// </summary>
        private readonly static ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// There is one file per Windows session id, for example "KWLSL\sid_2.dat" for session 2;
        /// plain concatenation means DefaultDataDirectory must end with a separator.
        /// </summary>
        private readonly static string _leaseDataFile = Globals.DefaultDataDirectory + 
                                                        @"KWLSL\sid_" + 
                                                        System.Diagnostics.Process.GetCurrentProcess().SessionId + 
                                                        ".dat";
        /// <summary>
        /// Bool marks whether a load has happened, which is needed because null is a valid loaded
        /// value meaning there is no lease.
        /// </summary>
        private readonly static Boolable<KwlsLease> _CurrentLease = new Boolable<KwlsLease>(false, null);

        public static KwlsLease CurrentLease
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    if ( _CurrentLease.Bool == true )
                        return _CurrentLease.Value;
                    // The flag is set before the file is read, so a missing, unreadable or
                    // malformed file is cached as null and is not read again until a value is set.
                    _CurrentLease.Bool = true;

                    if ( !File.Exists(_leaseDataFile) )
                        return (_CurrentLease.Value = null);

                    byte[] lease;
                    try { lease = Utils.GetFileContents(_leaseDataFile); }
                    catch ( Exception e ) { lease = null; Log.Warn("Error while loading current KWLS lease id:\r\n\r\n" + e); }

                    // A Guid is exactly 16 bytes; any other length is treated as no lease.
                    if ( lease == null || lease.Length != 16 )
                        return (_CurrentLease.Value = null);

                    // A zero TTL sets the expiry to the uptime at load time, so IsValid with a
                    // non-negative offset holds only if a later uptime reading is smaller; only
                    // the id is recovered.
                    return (_CurrentLease.Value = new KwlsLease(new Guid(lease), TimeSpan.Zero));
                }
                finally { _lock.ExitReadLock(); }
            }
            set
            {
                _lock.EnterWriteLock();
                try
                {
                    // Allows three attempts in total, with one second between them: the first and
                    // second failures retry, and the third is logged.
                    int nRetries = 2;
                    while ( true )
                    {
                        try
                        {
                            _CurrentLease.Bool = true;
                            _CurrentLease.Value = value;
                            // Null clears the in-memory lease and deletes the file.
                            if ( value == null )
                            {
                                if ( File.Exists(_leaseDataFile) )
                                    Utils.DeleteFileSafe(_leaseDataFile);
                                return;
                            }

                            string dir = Path.GetDirectoryName(_leaseDataFile);
                            if ( !Directory.Exists(dir) )
                                Directory.CreateDirectory(dir);

                            // Writes the 16 raw Guid bytes that the getter expects; the TTL is not
                            // saved.
                            Utils.WriteFile(_leaseDataFile, value.LeaseId.ToByteArray());
                        }
                        catch ( Exception e )
                        {
                            if ( --nRetries >= 0 )
                            {
                                Thread.Sleep(1000);
                                continue;
                            }

                            // After the last failure only a warning is logged; the in-memory value
                            // has already changed, so memory and file can disagree.
                            Log.Warn("Error while saving current KWLS lease id:\r\n\r\n" + e);
                        }

                        break;
                    }
                }
                finally { _lock.ExitWriteLock(); }
            }
        }

        private static string _machineSid = null;
        /// <summary>
        /// Computes the same value as ProductLicenseCountRequest.GetServerId and caches it after
        /// the first read.
        /// </summary>
        public static string MachineSid
        {
            get
            {
                if ( _machineSid != null )
                    return _machineSid;

                var directoryEntry = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture,
                                                                      @"WinNT://{0},Computer",
                                                                      Environment.MachineName));
                var children = directoryEntry.Children.Cast<DirectoryEntry>();
                var accountSid = new SecurityIdentifier((Byte[])children.First().InvokeGet("objectSID"), 0);

                var arrSid = new byte[accountSid.AccountDomainSid.BinaryLength];
                accountSid.AccountDomainSid.GetBinaryForm(arrSid, 0);
                var szSid = Convert.ToBase64String(arrSid).TrimEnd('=');

                _machineSid = szSid;
                return szSid;
            }
        }

        private static string GetKwlsUrl(KwlsFunction func)
        {
            // Appends a slash only when the base lacks one, then the lower-cased function name, so
            // Renew maps to ".../renew.kwls".
            return LicenseInfo.KWLSUrl +
                   (LicenseInfo.KWLSUrl.EndsWith("/") ? string.Empty : "/") +
                   func.ToString().ToLower() +
                   ".kwls";
        }

        /// <summary>
        /// Each call gets a new REQID, which the client matches against the response. LID carries
        /// the current lease id or null, and SID is empty when there is no remote session name.
        /// </summary>
        private static LicenseLeaseRequest GetNewLeaseRequest()
        {
            return new LicenseLeaseRequest()
                   {
                       REQID = Guid.NewGuid(), // generate a random request id
                       LID = CurrentLease == null ? (Guid?)null : CurrentLease.LeaseId,
                       PID = (LicenseServerProductTypes)LicenseInfo.model + 200,
                       PC = LicenseInfo.KWLSPassword,
                       CHN = Environment.MachineName,
                       CIP = Utils.GetFirstIPv4Address(),
                       KID = MachineSid,
                       SID = Globals.RemoteSessionName ?? "",
                       REV = 1595
                   };
        }

        /// <summary>
        /// Sends the standard lease request to the version endpoint and returns the revision; Value
        /// throws if the response carries no revision.
        /// </summary>
        public static int GetVersion()
        {
            var wc = new KwlsWebClient(LicenseInfo.kwlsClientCert.certificate);
            var llreq = GetNewLeaseRequest();
            var url = GetKwlsUrl(KwlsFunction.GetVersion);
            var resp = wc.GetLicenseLeaseResponse(url, llreq);

            // we can trust that resp isn't null because an exception will be thrown in these cases
            return resp.SVNRevision.Value;
        }

        /// <summary>
        /// The lease length in the response is read as minutes, so 120 gives a lease that expires
        /// two hours of uptime from now. The result is returned and not stored in CurrentLease.
        /// </summary>
        public static KwlsLease RequestLease()
        {
            var wc = new KwlsWebClient(LicenseInfo.kwlsClientCert.certificate);
            var llreq = GetNewLeaseRequest();
            var url = GetKwlsUrl(KwlsFunction.Request);
            var resp = wc.GetLicenseLeaseResponse(url, llreq);

            // we can trust that resp isn't null because an exception will be thrown in these cases
            return new KwlsLease(resp.LeaseId.Value, TimeSpan.FromMinutes(resp.LeaseLength));
        }

        /// <summary>
        /// Same flow as RequestLease, except that LID in the request carries the current lease id
        /// to the renew endpoint.
        /// </summary>
        public static KwlsLease RenewLease()
        {
            var wc = new KwlsWebClient(LicenseInfo.kwlsClientCert.certificate);
            var llreq = GetNewLeaseRequest();
            var url = GetKwlsUrl(KwlsFunction.Renew);
            var resp = wc.GetLicenseLeaseResponse(url, llreq);

            // we can trust that resp isn't null because an exception will be thrown in these cases
            return new KwlsLease(resp.LeaseId.Value, TimeSpan.FromMinutes(resp.LeaseLength));
        }

        /// <summary>
        /// For release URLs GetLicenseLeaseResponse returns null without parsing the body, and a
        /// result other than success still throws; CurrentLease is left unchanged.
        /// </summary>
        public static void ReleaseLease()
        {
            var wc = new KwlsWebClient(LicenseInfo.kwlsClientCert.certificate);
            var llreq = GetNewLeaseRequest();
            var url = GetKwlsUrl(KwlsFunction.Release);
            wc.GetLicenseLeaseResponse(url, llreq);
        }

        /// <summary>
        /// Requires a stored lease that has not expired.
        /// </summary>
        public static bool HasValidLease()
        {
            _lock.EnterReadLock();
            try
            {
                var lease = CurrentLease;
                return lease != null && lease.IsValid();
            }
            finally { _lock.ExitReadLock(); }
        }
    }
}
