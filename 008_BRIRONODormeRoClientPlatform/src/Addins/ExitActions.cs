using System.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// A set of exit action flags.
    /// </summary>
    public enum ExitActions : uint
    {
        /// <summary>
        /// Do nothing
        /// </summary>
        Nothing = 0,

        /// <summary>
        /// Exits from DormeRo
        /// </summary>
        Exit = 1,

        /// <summary>
        /// Restarts DormeRo
        /// </summary>
        RestartDormeRo = 2,

        /// <summary>
        /// Shut downs the computer
        /// </summary>
        ShutDownMachine = 4,

        /// <summary>
        /// Restarts the computer
        /// </summary>
        RestartMachine = 8,

        /// <summary>
        /// Logs the user out of DormeRo
        /// </summary>
        LogOut = 16,

        /// <summary>
        /// Navigates Internet Explorer to a web address
        /// </summary>
        Navigate = 32,

        /// <summary>
        /// Executes a file or command line
        /// </summary>
        Execute = 64,
    }
}
