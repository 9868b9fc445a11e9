using System;
using System.Xml;
using System.Xml.Linq;
using BRIRONO.Shared.UtilityLib.HttpPostHelper;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// Polls the server for a pending command. The server's reply also sets how long to wait before
    /// the next poll.
    /// </summary>
    internal sealed class ServerCommandTask : XmlServerTaskBase<ServerCommandTask.ServerCommands>
    {
        public enum ServerCommands
        {
            Nothing,
            KioWareRestart,
            KioWareHardRestart,
            RebootKiosk,
            ScreenCapture,
            PerformUpdate,
            SendHeartbeat,
            /// <summary>
            /// Values 7 and up are set explicitly, leaving 7 unused, so the numbers match the
            /// server's codes.
            /// </summary>
            KillKioWare = 8,
            KillAndReboot = 9
        }

        /// <summary>
        /// Seconds to wait after a failed poll.
        /// </summary>
        private int retry;
        /// <summary>
        /// Current poll interval in seconds, reported to the server as Delta.
        /// </summary>
        private int delta;

        public ServerCommandTask()
        {
            retry = 60;
            delta = 60;
        }

        public ServerCommandTask(TimeSpan currentInterval, TimeSpan retryInterval)
        {
            retry = (int)Math.Round(retryInterval.TotalSeconds, 0);
            delta = (int)Math.Round(currentInterval.TotalSeconds, 0);
        }

        protected override ServerFunctions ServerProc => ServerFunctions.ServerCommandCheck;

        protected override void PrepareData(HttpPostHelper postHelper)
        {
            var doc = PrepareBaseXml();

            var deltael = new XElement("Delta");
            deltael.SetValue(delta);

            doc.Root.Add(deltael);

            postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
        }

        protected override ServerTaskResult<ServerCommands> ProcessResult(KWSMWCommResult result)
        {
            if (!result.Success)
            {
                // On failure, no command is returned and the next poll comes after the retry
                // interval.
                return new ServerTaskResult<ServerCommands>(ServerCommands.Nothing, result.Exception, result.Success,
                                                             TimeSpan.FromSeconds(retry));
            }

            var xml = new XmlDocument();
            xml.LoadXml(result.ResultData);

            // Enum.Parse accepts names and numbers, and it throws when the attribute is missing or
            // empty. A number with no matching member still parses, so the IsDefined check that
            // follows is needed.
            var command = (ServerCommands)Enum.Parse(typeof(ServerCommands), xml.DocumentElement.GetAttribute("Cmd"));

            if (!Enum.IsDefined(typeof(ServerCommands), command))
            {
                Log.Warn(string.Format("Invalid server command '{0}' received from KioWare Server.", command), LogCategory.NoUrgent);
                command = ServerCommands.Nothing;
            }

            // The server's Delta, in seconds, sets the next poll interval. A missing attribute
            // throws here.
            var delta = TimeSpan.FromSeconds(int.Parse(xml.DocumentElement.GetAttribute("Delta")));

            return new ServerTaskResult<ServerCommands>(command, result.Exception, result.Success, delta);
        }
    }
}
