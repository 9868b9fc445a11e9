using System.Xml.Linq;
using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// Asks the management server for its event query (how many events, urgent ones only or not);
    /// the result is the data of the server's reply, null when the request failed. The config tool
    /// sends one to test the connection.
    /// </summary>
    internal sealed class EventQueryTask : XmlServerTaskBase<string>
    {
        private readonly int count;
        private readonly bool urgentOnly;

        public EventQueryTask(int count, bool urgentOnly)
        {
            this.count = count;
            this.urgentOnly = urgentOnly;
        }

        protected override ServerFunctions ServerProc => ServerFunctions.EventQuery;

        protected override void PrepareData(HttpPostHelper postHelper)
        {
            XDocument doc = PrepareBaseXml();
            doc.Root.Add(new XElement("EQ", new XAttribute("count", count), new XAttribute("urgent_flag", urgentOnly ? "1" : "0")));
            postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
        }

        protected override ServerTaskResult<string> ProcessResult(KWSMWCommResult result)
        {
            return new ServerTaskResult<string>(result.Success ? result.ResultData : null, result.Exception, result.Success);
        }
    }
}
