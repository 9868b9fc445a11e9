using System;
using System.Web;
using System.Xml.Linq;

using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  internal sealed class ContentUpdateCompleteTask : XmlServerTaskBase<bool>
  {
    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.ContentUpdateComplete; }
    }

    protected override string ClientName
    {
      get { return ""; }
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
    }

    protected override ServerTaskResult<bool> ProcessResult(KWSMWCommResult result)
    {
      return new ServerTaskResult<bool>(result.Success, result.Exception, result.Success);
    }
  }
}
