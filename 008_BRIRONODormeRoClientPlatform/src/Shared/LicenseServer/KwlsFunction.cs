/*
 * Numbers the license server operations 0 to 3: the version query, then request, renew and
 * release.
 */
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security;
using System.Web.Script.Serialization;
using Newtonsoft.Json;


namespace BRIRONO.DormeRo.Client.Platform.Shared.LicenseServer
{
    internal enum KwlsFunction
    {
        GetVersion = 0,
        Request = 1,
        Renew = 2,
        Release = 3
    }
}
