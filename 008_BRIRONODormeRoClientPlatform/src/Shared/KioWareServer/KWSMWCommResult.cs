using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>The outcome of one exchange with the server: its XML reply, or what went wrong.</summary>
    internal class KWSMWCommResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
        public string ResultData { get; set; }
    }
}
