namespace BRIRONO.DormeRo.Client.Platform.Addins.Configuration
{
    /// <summary>
    /// Implemented to interface with DormeRo's configuration manager
    /// </summary>
    public interface ISettingsManager
    {

        /// <summary>
        /// Request to open the DormeRo settings file (or create if it doesn't exist)
        /// </summary>
        /// <returns>new instance of SettingsCollectionFile</returns>
        SettingsCollectionFile OpenSettings();

    }
}
