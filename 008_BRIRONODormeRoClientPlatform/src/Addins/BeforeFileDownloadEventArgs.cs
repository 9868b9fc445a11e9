using System.Windows;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Notifies interested parties that a file download is about to occur
    /// </summary>
    public delegate void BeforeFileDownloadDelegate(BeforeFileDownloadEventArgs args);

    /// <summary>
    /// Before download rule actions
    /// </summary>
    public enum DownloadRuleAction
    {
        /// <summary>
        /// Launch the file
        /// </summary>
        Open,
        /// <summary>
        /// Block downloads, only filename is used
        /// </summary>
        Block,
        /// <summary>
        /// Launch the file in DormeRo
        /// </summary>
        DormeRoBrowserOpen,
        /// <summary>
        /// Download and show prompt
        /// </summary>
        Download,
        /// <summary>
        /// Download and location is obtained from filename
        /// </summary>
        DownloadToUserLocation
    }

}
