using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// The server refused a request; the message is its reply, which begins with "BADDATA\r\n"
    /// when the data sent can never be accepted.
    /// </summary>
    internal class MiddlewareException : Exception
    {
        public MiddlewareException(string message) : base(message) { }
    }
}
