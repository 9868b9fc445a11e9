using System;
using System.Xml.Linq;

using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  internal sealed class SendAppLogMasterTask : XmlServerTaskBase<bool>
  {
    public AppLogEntry Entry { get; private set; }

    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.AppLogMaster; }
    }

    protected override string ClientName
    {
      get { return Entry.RemoteHostName ?? ""; }
    }

    public SendAppLogMasterTask(AppLogEntry ale)
    {
      if (ale == null)
        throw new ArgumentNullException("ale");

      Entry = ale;
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      XElement elem = new XElement("S");
      elem.SetAttributeValue("app_log_id", Entry.Id.ToString());
      elem.SetAttributeValue("app_log_ts", KWSUtils.FormatServerTime(Entry.TimeStamp));
      if (Entry.Message != null)
        elem.SetAttributeValue("log_message", Entry.Message);
      if (Entry.GroupName != null)
        elem.SetAttributeValue("group_name", Entry.GroupName);
      if (Entry.SessionId != null)
        elem.SetAttributeValue("current_session_id", Entry.SessionId.Value.ToString());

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
