using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// What a server task ended with. Success also tells the caller that the data sent may be
    /// dropped; NextWork, when given, is when the task should run again.
    /// </summary>
    internal class ServerTaskResult<T>
    {
        public ServerTaskResult(T result, Exception exception, bool success, TimeSpan? nextWork = null)
        {
            Result = result;
            Exception = exception;
            Success = success;
            NextWork = nextWork;
        }

        public T Result { get; private set; }
        public Exception Exception { get; private set; }
        public bool Success { get; private set; }
        public TimeSpan? NextWork { get; private set; }
    }
}
