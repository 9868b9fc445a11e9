/*
 * Numbers the server functions with explicit values that are not contiguous, so they cannot serve
 * as indexes. For example, 4 to 13 and 32 to 39 are unused.
 */
using System.Security;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    internal enum ServerFunctions
    {
        GetVersion = 0,
        Heartbeat = 1,
        EventQuery = 2,
        EventStandard = 3,
        ContentUpdate = 14,
        ContentUpdateFileLog = 16,
        ContentUpdateComplete = 17,
        ServerCommandCheck = 21,
        SendScreeshot = 22,
        StatsMaster = 30,
        StatsDetail = 31,
        AppLogMaster = 40,
        AppLogData = 41
    }
}
