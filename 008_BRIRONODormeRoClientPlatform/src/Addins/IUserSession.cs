using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Implemented interface providing session events
    /// </summary>
    public interface IUserSession
    {

        /// <summary>
        /// SessionBegin and SessionEnd carry their own argument types.
        /// </summary>
        event EventHandler<SessionBeginEventArgs> SessionBegin;
        event EventHandler<SessionEndEventArgs> SessionEnd;

        /// <summary>
        /// Settable, so an addin can change the session state as well as read it.
        /// </summary>
        bool SessionActive { get; set; }

    }
}
