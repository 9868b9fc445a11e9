/*
 * Defines the JSON payloads exchanged with the license server and the codecs that turn them into
 * transport strings. EncUtils and EncUtils2 both serialize to JSON, take the UTF-8 bytes, pass
 * them through a LicenseServerLib byte transform and base64 the result, and decode in the reverse
 * order. The request and response classes use EncUtils in their ToString and FromString, so their
 * ToString output is an encoded payload rather than readable text. ResultCodeException carries a
 * failed result code with the raw response body, and enum descriptions are read once through
 * reflection and then cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ComponentModel;

namespace BRIRONO.DormeRo.Licensing
{
    using Timer = System.Threading.Timer;
    using Newtonsoft.Json;
    using System.Text;

    /// <summary>
    /// The encoder and decoder here mirror each other step for step, so a string only decodes
    /// correctly if it was produced by this class's encoder.
    /// </summary>
    internal static class EncUtils
    {
        public static string SerializeAndEncObj(object o)
        {
            var s = JsonConvert.SerializeObject(o);
            var b = Encoding.UTF8.GetBytes(s);

            // The array is passed by reference, so the call may rewrite it or swap in a different
            // array before the base64 step.
            LicenseServerLib.E(ref b);

            s = Convert.ToBase64String(b);
            return s;
        }
        public static T DeserializeAndDecStr<T>(string szStuff)
        {
            var s = szStuff;
            // Null or empty input returns default, which is null for the class types decoded here;
            // text that is not valid base64 throws from Convert.FromBase64String.
            if (string.IsNullOrEmpty(s)) return default(T);
            var b = Convert.FromBase64String(s);

            return DeserializeAndDecBytes<T>(b);
        }
        public static T DeserializeAndDecBytes<T>(byte[] bytes)
        {
            // Payloads shorter than 8 bytes return default without being transformed or parsed, so
            // a 6-byte body yields null rather than an exception.
            if (bytes == null || bytes.Length < 8) return default(T);

            LicenseServerLib.D(ref bytes);
            var s = Encoding.UTF8.GetString(bytes);
            return JsonConvert.DeserializeObject<T>(s);
        }
    }

    /// <summary>
    /// Follows the same JSON, UTF-8 and base64 pipeline as EncUtils, but its byte transform returns
    /// a new array instead of working through a ref parameter.
    /// </summary>
    internal static class EncUtils2
    {
        public static string SerializeAndEncObj(object o)
        {
            var s = JsonConvert.SerializeObject(o);
            var b = Encoding.UTF8.GetBytes(s);
            
            // The transformed bytes come back as the return value and replace b before encoding.
            b = LicenseServerLib.E2PdCrc32(b, 10, 25);

            s = Convert.ToBase64String(b);
            return s;
        }
        public static T DeserializeAndDecStr<T>(string szStuff)
        {
            var s = szStuff;
            if ( string.IsNullOrEmpty(s) ) return default(T);
            var b = Convert.FromBase64String(s);

            return DeserializeAndDecBytes<T>(b);
        }
        public static T DeserializeAndDecBytes<T>(byte[] bytes)
        {
            if ( bytes == null || bytes.Length < 8 ) return default(T);

            var decBytes = LicenseServerLib.D2PdCrc32(bytes);
            var s = Encoding.UTF8.GetString(decBytes);
            return JsonConvert.DeserializeObject<T>(s);
        }
    }
	
    /// <summary>
    /// Pairs a product code with a license count, and reports the product's description text
    /// alongside them.
    /// </summary>
    [Serializable]
    internal class ProductLicenseCount
    {
        public LicenseServerProductTypes ProductCode { get; set; }
        public int LicenseCount { get; set; }
        /// <summary>
        /// Recomputed from ProductCode on every read, so it always matches the current code and is
        /// never stored on its own.
        /// </summary>
        public string ProductDescription { get { return GetProductDescription(ProductCode); } }

        /// <summary>
        /// JSON deserialization calls this parameterless constructor first, so these defaults stay
        /// in place for any property missing from the payload.
        /// </summary>
        public ProductLicenseCount()
        {
            ProductCode = LicenseServerProductTypes.KioWareBrowserWindows;
            LicenseCount = 0;
        }

        public ProductLicenseCount(LicenseServerProductTypes product)
        {
            ProductCode = product;
            LicenseCount = 0;
        }

        /// <summary>
        /// Shared by all instances; each enum value is resolved by reflection at most once and
        /// later lookups are dictionary reads.
        /// </summary>
        private static ConcurrentDictionary<LicenseServerProductTypes, string> __cachedProdDesc = new ConcurrentDictionary<LicenseServerProductTypes, string>();

        public static string GetProductDescription(LicenseServerProductTypes prod)
        {
            // Finds the enum field whose name matches the value and returns its first
            // DescriptionAttribute text. If the field has no such attribute, it falls back to the
            // member name, so an undecorated member simply returns its own name.
            var desc = __cachedProdDesc.GetOrAdd(prod,
                key =>
                {
                    Type type = key.GetType();
                    FieldInfo fi = type.GetField(key.ToString());
                    DescriptionAttribute[] attr =
                    fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
                    if (attr == null || attr.Length < 1) return key.ToString();
                    return attr[0].Description;
                });
            return desc;
        }
    }

    /// <summary>
    /// The request payload sent for a product license count: one or more company ids, a key, server
    /// and instance identity, a revision number, and optional lease-reset details.
    /// </summary>
    [Serializable]
    internal class ProductLicenseCountRequest
    {
        public int iCompanyID { get; set; }
        public int[] rgiCompanyID { get; set; }
        public Guid guidLicKey { get; set; }
        public string szServerId { get; set; }
        public Guid? guidInstanceId { get; set; }
        public string szHostName { get; set; }
        public int iRevNum { get; set; }
        public int? iLeasesFreed { get; set; }
        public LeaseResetReason? bReason { get; set; }

        public ProductLicenseCountRequest()
        {
            iCompanyID = 0;
            // Starts as an empty array rather than null, so code that enumerates the ids works on
            // a freshly built request.
            rgiCompanyID = new int[0];
            guidLicKey = Guid.Empty;
            szServerId = null;
            guidInstanceId = null;
            szHostName = null;
            iRevNum = 0;
            iLeasesFreed = null;
            bReason = null;
        }

        public ProductLicenseCountRequest(int[] cida, Guid auth)
            : this()
        {
            // The array is stored exactly as passed, so a null argument leaves rgiCompanyID null
            // and replaces the empty default.
            rgiCompanyID = cida;
            guidLicKey = auth;
        }

        /// <summary>
        /// Returns the encoded payload, not a description; FromString is its inverse.
        /// </summary>
        public override string ToString()
        {
            return EncUtils.SerializeAndEncObj(this);
        }
        public static ProductLicenseCountRequest FromString(string str)
        {
            return EncUtils.DeserializeAndDecStr<ProductLicenseCountRequest>(str);
        }

        private static ConcurrentDictionary<LeaseResetReason, string> __cachedReasonDesc = new ConcurrentDictionary<LeaseResetReason, string>();
        /// <summary>
        /// Uses the same reflection and caching scheme as GetProductDescription, applied to
        /// LeaseResetReason values.
        /// </summary>
        public static string GetReasonDescription(LeaseResetReason reason)
        {
            var desc = __cachedReasonDesc.GetOrAdd(reason,
                key =>
                {
                    Type type = key.GetType();
                    FieldInfo fi = type.GetField(key.ToString());
                    DescriptionAttribute[] attr =
                    fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
                    if (attr == null || attr.Length < 1) return key.ToString();
                    return attr[0].Description;
                });
            return desc;
        }

        /// <summary>
        /// Reads objectSID from the first child of the local machine's WinNT directory entry and
        /// keeps only its account-domain part. It returns that part as base64, giving one id for
        /// the whole machine; LicenseServerHelper.MachineSid computes the same value and caches it.
        /// </summary>
        public static string GetServerId()
        {
            var directoryEntry = new DirectoryEntry(string.Format(CultureInfo.InvariantCulture,
                                                                  @"WinNT://{0},Computer",
                                                                  Environment.MachineName));
            var children = directoryEntry.Children.Cast<DirectoryEntry>();
            var accountSid = new SecurityIdentifier((Byte[])children.First().InvokeGet("objectSID"), 0);

            // AccountDomainSid drops the trailing relative id, so every local account on the
            // machine yields the same bytes.
            var arrSid = new byte[accountSid.AccountDomainSid.BinaryLength];
            accountSid.AccountDomainSid.GetBinaryForm(arrSid, 0);
            // Trailing base64 padding is removed; a binary length that is not a multiple of three
            // would otherwise end in one or two '=' characters.
            var szSid = Convert.ToBase64String(arrSid).TrimEnd('=');

            return szSid;
        }

        /// <summary>
        /// Duplicate ids are dropped and the rest are joined with ';', so {5, 7, 5} becomes "5;7";
        /// null or empty input gives an empty string.
        /// </summary>
        public static string CompanyIDArrayToString(int[] cida)
        {
            if (cida == null) return string.Empty;
            if (cida.Length < 1) return string.Empty;
            return string.Join(";", cida.Distinct());
        }
        /// <summary>
        /// Tokens that int.TryParse rejects are skipped without error and duplicates are removed.
        /// For example "5;x;7;5" parses to [5, 7], and "5; 7" also works because the default parse
        /// accepts surrounding whitespace.
        /// </summary>
        public static int[] ParseCompanyIDArrayString(string cidas)
        {
            if (string.IsNullOrWhiteSpace(cidas)) return new int[0];
            var idstrs = cidas.Split(';');
            var idlist = new List<int>(idstrs.Length);
            int tmpid;
            foreach (var idstr in idstrs)
            {
                if (int.TryParse(idstr, out tmpid))
                    idlist.Add(tmpid);
            }

            return idlist.Distinct().ToArray();
        }
    }

    /// <summary>
    /// Records the result for one company in a count request; a new instance starts at SUCCESS with
    /// no message or data.
    /// </summary>
    [Serializable]
    internal class ProductLicenseCountRequestFailure
    {
        public int CompanyID { get; set; }
        public RESULTCODES ResultCode { get; set; }
        public string ResultMessage { get; set; }
        public string ResultData { get; set; }
        
        public ProductLicenseCountRequestFailure()
        {
            CompanyID = 0;
            ResultCode = RESULTCODES.SUCCESS;
            ResultMessage = null;
            ResultData = null;
        }

        /// <summary>
        /// The log form includes ResultData after a blank line, while BuildEmailMessageDetails
        /// leaves it out and writes one line per failure.
        /// </summary>
        public string ToLogMessage()
        {
            return
                string.Format("Company ID '{0}' failed with result '{1}' saying '{2}'.\r\n\r\n{3}",
                              CompanyID,
                              ResultCode,
                              ResultMessage,
                              ResultData);
        }
        internal static string BuildEmailMessageDetails(ProductLicenseCountRequestFailure[] plcrfarr)
        {
            var bldr = new StringBuilder();
            // An empty array produces an empty string.
            foreach (var plcf in plcrfarr)
            {
                bldr.AppendLine(string.Format("Company ID '{0}' failed with result '{1}' saying '{2}'.", plcf.CompanyID, plcf.ResultCode, plcf.ResultMessage));
            }

            return bldr.ToString();
        }
    }

    /// <summary>
    /// Every field starts null, so an unset field is sent as null in the JSON.
    /// </summary>
    [Serializable]
    internal class LicenseLeaseRequest
    {
        public Guid? REQID { get; set; }
        public Guid? LID { get; set; }
        public LicenseServerProductTypes? PID { get; set; }
        public string PC { get; set; }
        public string CHN { get; set; }
        public string CIP { get; set; }
        public string KID { get; set; }
        public string SID { get; set; }
        public int? REV { get; set; }

        public LicenseLeaseRequest()
        {
            REQID = null;
            LID = null;
            PID = null;
            PC = null;
            CHN = null;
            CIP = null;
            KID = null;
            SID = null;
            REV = null;
        }

        public override string ToString()
        {
            return EncUtils.SerializeAndEncObj(this);
        }
        public static LicenseLeaseRequest FromString(string str)
        {
            return EncUtils.DeserializeAndDecStr<LicenseLeaseRequest>(str);
        }
    }

    /// <summary>
    /// Carries the server's result code and the raw response body bytes so that callers can read
    /// the server's own text.
    /// </summary>
    internal class ResultCodeException : Exception
    {
        public RESULTCODES ResultCode { get; protected set; }
        public byte[] ResultData { get; protected set; }

        public ResultCodeException(RESULTCODES rc)
            : base("Request failed with result '" + rc + "'.") { ResultCode = rc; }
        public ResultCodeException(RESULTCODES rc, byte[] resultData)
            : base("Request failed with result '" + rc + "'.") { ResultCode = rc; ResultData = resultData; }

        private string __Message { get; set; }

        public override string Message
        {
            get
            {
                // The message is computed on first read and cached, so later reads return the same
                // string.
                if (__Message != null)
                    return __Message;

                // Only CMDFAILED and SUCCESS bodies are taken as message text. For example, a
                // CMDFAILED body holding "bad password" in UTF-8 becomes the message, while any
                // other code keeps "Request failed with result '…'.".
                if ((ResultCode == RESULTCODES.CMDFAILED || ResultCode == RESULTCODES.SUCCESS) && ResultData != null && ResultData.Length > 0)
                    __Message = Encoding.UTF8.GetString(ResultData);
                else
                    __Message = base.Message;

                if (string.IsNullOrWhiteSpace(__Message))
                    __Message = base.Message; // example, for SUCCESS but no data, it could come back whitespace encoded into utf8 or just empty
                // Guards against a null base message so Message never returns null.
                if (__Message == null)
                    __Message = string.Empty;

                return __Message;
            }
        }

        public override string ToString()
        {
            // Applies only to EXCEPTION codes whose body decodes to non-blank text; otherwise the
            // standard exception text with the stack trace is returned.
            if (ResultCode == RESULTCODES.EXCEPTION && ResultData != null)
            {
                var szExc = Encoding.UTF8.GetString(ResultData);
                if (!string.IsNullOrWhiteSpace(szExc))
                {
                    // return only inner exception message for pretty printing
                    return szExc;
                }
            }
            return base.ToString();
        }
    }

    /// <summary>
    /// The lease response payload; a new instance defaults to a 120-unit lease length, no lease id
    /// or revision, and a fresh request id.
    /// </summary>
    [Serializable]
    internal class LicenseLeaseResponse
    {
        public Guid RequestId { get; set; }
        public Guid? LeaseId { get; set; }
        public int LeaseLength { get; set; }
        public int? SVNRevision { get; set; } // SVN Revision

        /// <summary>
        /// Every constructor chains to the four-argument form, so the defaults are set in one
        /// place.
        /// </summary>
        public LicenseLeaseResponse() : this(null, 120) { }
        public LicenseLeaseResponse(int leaseLength) : this(null, leaseLength) { }
        public LicenseLeaseResponse(Guid? leaseId, int leaseLength)
            : this(leaseId, leaseLength, null, null)
        { }
        public LicenseLeaseResponse(Guid? leaseId, int leaseLength, int? svnRev)
            : this(leaseId, leaseLength, svnRev, null)
        { }
        public LicenseLeaseResponse(Guid? leaseId, int leaseLength, int? svnRev, Guid? requestId)
        {
            // If no request id is given, a new random one is generated; KwlsWebClient rejects such
            // a response when it checks request ids, because that id cannot equal the REQID it
            // sent.
            RequestId = requestId ?? Guid.NewGuid();
            LeaseId = leaseId;
            LeaseLength = leaseLength;
            SVNRevision = svnRev;
        }

        public override string ToString()
        {
            return EncUtils.SerializeAndEncObj(this);
        }
        public static LicenseLeaseResponse FromString(string str)
        {
            return EncUtils.DeserializeAndDecStr<LicenseLeaseResponse>(str);
        }
    }
}
