using System;
using System.Xml.Linq;

using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  internal sealed class SendAppLogDataTask : XmlServerTaskBase<bool>
  {
    public AppLogData Data { get; private set; }

    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.AppLogData; }
    }

    protected override string ClientName
    {
      get { return Data.RemoteHostName ?? ""; }
    }

    public SendAppLogDataTask(AppLogData ald)
    {
      if (ald == null)
        throw new ArgumentNullException("ald");

      Data = ald;
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      XElement elem = new XElement("S");
      elem.SetAttributeValue("app_log_data_id", Data.Id);
      elem.SetAttributeValue("app_log_id", Data.AppLogEntryId.ToString());
      elem.SetAttributeValue("data_name", Data.Name);
      if (Data.Value != null)
        elem.SetAttributeValue("data_value", Data.Value);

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
