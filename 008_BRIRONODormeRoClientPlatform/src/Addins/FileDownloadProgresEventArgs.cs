using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Notifies interested parties of file download status
    /// </summary>
    public delegate void FileDownloadProgressDelegate(FileDownloadProgressEventArgs args);
}
