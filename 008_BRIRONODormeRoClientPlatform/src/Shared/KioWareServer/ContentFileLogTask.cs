using System;
using System.Web;
using System.Xml.Linq;

using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  internal sealed class ContentFileLogTask : XmlServerTaskBase<bool>
  {
    public GetContentListTask.UpdateFile FileDetails { get; private set; }

    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.ContentUpdateFileLog; }
    }

    protected override string ClientName
    {
      get { return ""; }
    }

    public ContentFileLogTask(GetContentListTask.UpdateFile fileDetails)
    {
      FileDetails = fileDetails;
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      XElement elem = new XElement("ID");
      elem.Value = FileDetails.Id.ToString();

      doc.Root.Add(elem);
      postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
    }

    protected override ServerTaskResult<bool> ProcessResult(KWSMWCommResult result)
    {
      return new ServerTaskResult<bool>(result.Success, result.Exception, result.Success);
    }
  }
}
