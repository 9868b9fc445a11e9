using System;
using System.Xml.Linq;

using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  internal sealed class SendStatsPageTask : XmlServerTaskBase<bool>
  {
    public ClientStatsPage Page { get; private set; }

    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.StatsDetail; }
    }

    protected override string ClientName
    {
      get { return Page.RemoteHostName ?? ""; }
    }

    public SendStatsPageTask(ClientStatsPage csp)
    {
      if (csp == null)
        throw new ArgumentNullException("csp");

      if (!csp.RowId.HasValue)
        throw new ArgumentException("Page must have a row id before uploading to KioWare Server.", "csp");

      Page = csp;
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      XElement elem = new XElement("S");
      elem.SetAttributeValue("kiosk_netbios_name", Environment.MachineName);
      elem.SetAttributeValue("client_version", KWSUtils.GetCurrentVersionCode());
      elem.SetAttributeValue("stats_det_id", Page.RowId.Value);
      elem.SetAttributeValue("session_guid", Page.SessionId.ToString());
      elem.SetAttributeValue("screen_timestamp", KWSUtils.FormatServerTime(Page.TimeStamp));
      elem.SetAttributeValue("screen_title", Utils.TruncateString(Page.Title, 255, true));
      elem.SetAttributeValue("screen_url", Utils.TruncateString(Page.Url, 2083, false));
      elem.SetAttributeValue("time_on_page", Page.TimeOnPage);
      elem.SetAttributeValue("screen_level", Page.ScreenLevel);
      elem.SetAttributeValue("print_count", Page.PrintCount);
      elem.SetAttributeValue("screen_num", Page.ScreenNumber);

      doc.Root.Add(elem);
      postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
    }

    protected override ServerTaskResult<bool> ProcessResult(KWSMWCommResult result)
    {
      if (!result.Success && result.Exception != null && result.Exception is MiddlewareException &&
        (result.Exception as MiddlewareException).Message.StartsWith("BADDATA\r\n"))
      {
        // If the JSON server returns BADDATA, we want to set the delete flag on this one because the server won't accept it ever.
        return new ServerTaskResult<bool>(false, result.Exception, true);
      }
      else
        return new ServerTaskResult<bool>(result.Success, result.Exception, result.Success);
    }
  }
}
