namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Implemented interface to DormeRo's exit manager
    /// </summary>
    public interface IExitManager
    {

        /// <summary>
        /// Requests DormeRo to exit
        /// </summary>
        void ExitDormeRo();

        /// <summary>
        /// Processes an exit password
        /// </summary>
        /// <param name="password">The password to process</param>
        /// <returns>true on success else false</returns>
        bool ProcessPassword(string password = null);

        /// <summary>
        /// Requests DormeRo to restart
        /// </summary>
        /// <param name="waitForSessionEnd">if true the restart waits for the user session to end</param>
        void RestartDormeRo(bool waitForSessionEnd = false);

        /// <summary>
        /// Event triggered before the exit dialog is shown
        /// </summary>
        event BeforeExitDialogDelegate BeforeExitDialog;

        /// <summary>
        /// Event triggered with the result of an exit dialog
        /// </summary>
        event ExitDialogResultDelegate ExitDialogResult;

    }
}
