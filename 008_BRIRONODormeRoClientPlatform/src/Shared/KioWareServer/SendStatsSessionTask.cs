using System;
using System.Xml.Linq;

using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  internal sealed class SendStatsSessionTask : XmlServerTaskBase<bool>
  {
    public ClientStatsSession Session { get; private set; }

    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.StatsMaster; }
    }

    protected override string ClientName
    {
      get { return Session.RemoteHostName ?? ""; }
    }

    public SendStatsSessionTask(ClientStatsSession css)
    {
      if (css == null)
        throw new ArgumentNullException("css");

      if (!css.EndTime.HasValue)
        throw new ArgumentException("Session must have an end time before uploading to KioWare Server.", "css");

      if (!css.RowId.HasValue)
        throw new ArgumentException("Session must have a row id before uploading to KioWare Server.", "css");

      Session = css;
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      XElement elem = new XElement("S");
      elem.SetAttributeValue("kiosk_netbios_name", Environment.MachineName);
      elem.SetAttributeValue("client_version", KWSUtils.GetCurrentVersionCode());
      elem.SetAttributeValue("stats_id", Session.RowId.Value);
      elem.SetAttributeValue("session_guid", Session.SessionId.ToString());
      elem.SetAttributeValue("session_begin_ts", KWSUtils.FormatServerTime(Session.StartTime));
      elem.SetAttributeValue("session_end_ts", KWSUtils.FormatServerTime(Session.EndTime.Value));
      elem.SetAttributeValue("session_duration", Math.Round(Session.Duration.TotalSeconds, 0));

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
