namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Implemented interface that allows access to write events to the DormeRo event log
    /// </summary>
    public interface IEventLog
    {
        /// <summary>
        /// One method per severity level, each taking the message text.
        /// </summary>
        void LogInfo(string msg);
        void LogWarn(string msg);
        void LogError(string msg);
    }

}
