using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    internal class ServerTaskCompleteEventArgs<T> : EventArgs
    {
        public ServerTaskCompleteEventArgs(ServerTaskResult<T> result)
        {
            Success = result.Success;
            Result = result.Result;
            Exception = result.Exception;
            NextWork = result.NextWork;
        }

        public bool Success { get; private set; }
        public T Result { get; private set; }
        public Exception Exception { get; private set; }
        public TimeSpan? NextWork { get; set; }
    }
}
