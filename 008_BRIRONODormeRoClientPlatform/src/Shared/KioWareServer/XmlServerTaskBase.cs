using System;
using System.Xml.Linq;
using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// A server task that posts an XML document, in the multipart part "XmlFormat", to the server
    /// URL of the settings. The server answers "OK" and the reply's XML on the next lines, or a
    /// refusal ("BADDATA", "ERR") with its reason.
    /// </summary>
    internal abstract class XmlServerTaskBase<T> : ServerTaskBase<T>
    {
        protected abstract ServerFunctions ServerProc { get; }

        protected virtual string ClientName => Environment.MachineName;

        protected KioSettings.KioWareServer Settings => Globals.Settings.kwServer;

        protected abstract void PrepareData(HttpPostHelper postHelper);

        protected abstract ServerTaskResult<T> ProcessResult(KWSMWCommResult result);

        /// <summary>The request's root element: the function, the site and the client.</summary>
        protected XDocument PrepareBaseXml()
        {
            return new XDocument(new XElement("KWS",
                new XAttribute("Func", (int)ServerProc),
                new XAttribute("Site", Settings.siteName ?? ""),
                new XAttribute("Client", ClientName ?? ""),
                new XAttribute("Version", KWSUtils.GetCurrentVersionCode())));
        }

        protected override ServerTaskResult<T> Execute()
        {
            var result = new KWSMWCommResult();
            try
            {
                using (var postHelper = new HttpPostHelper())
                {
                    PrepareData(postHelper);
                    var certificate = Settings.kwsClientCert != null && Settings.kwsClientCert.enabled ? Settings.kwsClientCert.certificate : null;
                    string reply = postHelper.Post(Settings.serverUrl, certificate);
                    if (reply.StartsWith("OK\r\n"))
                    {
                        result.Success = true;
                        result.ResultData = reply.Substring(4);
                    }
                    else
                    {
                        result.Exception = new MiddlewareException(reply);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Exception = ex;
            }
            return ProcessResult(result);
        }
    }
}
