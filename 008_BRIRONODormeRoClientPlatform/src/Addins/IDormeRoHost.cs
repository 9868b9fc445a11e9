using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Implemented by DormeRo to ship to addins
    /// </summary>
    public interface IDormeRoHost
    {

        /// <summary>
        /// DormeRo major version number
        /// </summary>
        Version Version { get; }

        /// <summary>
        /// The DormeRo build number
        /// </summary>
        int Revision { get; }

        /// <summary>
        /// DormeRo user data directory
        /// </summary>
        string UserDataDirectory { get; }

        /// <summary>
        /// Implemented interface that allows writing to the DormeRo event log
        /// </summary>
        IEventLog EventLog { get; }
        
        /// <summary>
        /// interface that exposes event notification for user sessions
        /// </summary>
        IUserSession UserSession { get; }
        /// <summary>
        /// interface providing access to javascript for external managed execution
        /// </summary>
        Addins.JavaScript.IScriptManager ScriptManager { get; }

        /// <summary>
        /// interface that provides access to DormeRo browser processes and controls
        /// </summary>
        IBrowserManager BrowserManager { get; }

        /// <summary>
        /// interface providing access to DormeRo's settings manager
        /// </summary>
        Addins.Configuration.ISettingsManager SettingsManager { get; }

        /// <summary>
        /// interface providing addin external access to DormeRo Server logging tasks
        /// </summary>
        Addins.DormeRoServer.IDormeRoServer DormeRoServer { get; }

        /// <summary>
        /// interface allowing addins access to DormeRo Exit Manager
        /// </summary>
        IExitManager ExitManager { get; }

    }
}
