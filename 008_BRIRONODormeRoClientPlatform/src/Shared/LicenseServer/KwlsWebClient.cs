using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BRIRONO.DormeRo.Client.Platform.Shared.LicenseServer
{
    using BRIRONO.DormeRo.Licensing;
    using System.Collections.Specialized;
    using System.ComponentModel;

    /// <summary>
    /// An empty DesignerCategory keeps the designer from opening this component class.
    /// </summary>
    [DesignerCategory("")]
    internal class KwlsWebClient : WebClient
    {
        public MachineSettings.LicenseInfo.WebClientSSLIgnoreFlags SslIgnoreFlags { get; set; }
        public int Timeout { get; set; }
        public X509Certificate2 ClientCertificate { get; set; }

        public KwlsWebClient(X509Certificate2 clientCert = null)
            : base()
        {
            // The ignore flags are read once here, so a later settings change needs a new client.
            SslIgnoreFlags = MachineSettings.Current.licenseInfo.sslIgnoreFlags;
            // default 2.5 minute timeout since this is a local service we theoretically
            // shouldn't ever have a valid request take longer than a couple seconds
            Timeout = 150000;
            ClientCertificate = clientCert;
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest request = base.GetWebRequest(uri) as HttpWebRequest;
            // Timeout, the validation callback and the client certificate are applied to every
            // request this client makes.
            request.Timeout = Timeout;
            request.ServerCertificateValidationCallback = ServerCertificateValidationCallback;
            if (ClientCertificate != null)
                request.ClientCertificates.Add(ClientCertificate);
            return request;
        }

        private bool ServerCertificateValidationCallback(object sender,
                                                         X509Certificate certificate,
                                                         X509Chain chain,
                                                         SslPolicyErrors sslPolicyErrors)
        {
            // it was a valid connection if the policy is none
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            // if there are no certificates available it is bad
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                return false;

            // DEFAULT means: tolerate an untrusted root but enforce name and dates. Any other
            // value is read flag by flag, so tolerating an untrusted root then needs the CA flag
            // explicitly.
            bool bIgnoreCN = SslIgnoreFlags != MachineSettings.LicenseInfo.WebClientSSLIgnoreFlags.DEFAULT &&
                             SslIgnoreFlags.HasFlag(MachineSettings.LicenseInfo.WebClientSSLIgnoreFlags.CN),
                 bIgnoreDate = SslIgnoreFlags != MachineSettings.LicenseInfo.WebClientSSLIgnoreFlags.DEFAULT &&
                               SslIgnoreFlags.HasFlag(MachineSettings.LicenseInfo.WebClientSSLIgnoreFlags.DATE),
                 bIgnoreCA = SslIgnoreFlags == MachineSettings.LicenseInfo.WebClientSSLIgnoreFlags.DEFAULT ||
                             SslIgnoreFlags.HasFlag(MachineSettings.LicenseInfo.WebClientSSLIgnoreFlags.CA);

            // if we're not forced to ignore CN's, and there's a CN name mismatch it's bad
            if (!bIgnoreCN && (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                return false;

            // if it's not a chain error we're good to go
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == 0)
                return true;
            // otherwise we need to check each chain status and filter the flags that we want to ignore, and fail on the rest
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                // if either we aren't ignoring dates or this flag doesn't have anything to do with the date
                if (!bIgnoreDate || (status.Status != X509ChainStatusFlags.NotTimeValid &&
                                     status.Status != X509ChainStatusFlags.NotTimeNested))
                {
                    // if either we aren't ignoring CA's or this flag doesn't have anything to do with untrusted roots
                    if (!bIgnoreCA || status.Status != X509ChainStatusFlags.UntrustedRoot)
                    {
                        // we failed, return that status should be an error
                        return false;
                    }
                }
            }

            // if we get here then we made it through all status codes without failing, so the state should be valid
            return true;
        }

        public LicenseLeaseResponse GetLicenseLeaseResponse(string url, LicenseLeaseRequest llreq)
        {
            var nvc = new NameValueCollection();
            nvc.Add("data", llreq.ToString());

            // Posts the encoded request as the form field "data". HTTP errors throw WebException
            // before the headers are checked.
            var bytes = UploadValues(url, nvc);
            RESULTCODES rc;
            // if the response has no result header or the result header is not an enum value, throw exception
            if (string.IsNullOrEmpty(ResponseHeaders["KWLS_RESULT"]) ||
                !Enum.TryParse(ResponseHeaders["KWLS_RESULT"], out rc))
                throw new Exception("Request failed with with no result code.");

            // if it's not success, throw exception
            if (rc != RESULTCODES.SUCCESS)
                throw new ResultCodeException(rc, bytes);

            // we're done if it's the release command
            if (url.EndsWith("release.kwls"))
                return null;
            
            // The request-id check only applies when the server reports a revision above 181. Past
            // that point, a request sent without REQID always fails.
            var resp = LicenseLeaseResponse.FromString(Encoding.UTF8.GetString(bytes));
            // check the REQID to make sure that it matches the request
            if (resp.SVNRevision > 181 && resp.SVNRevision != null &&
                (!llreq.REQID.HasValue || resp.RequestId != llreq.REQID.GetValueOrDefault()))
                throw new Exception("Request failed because of a request id mismatch.");
            return resp;
        }
    }
}
