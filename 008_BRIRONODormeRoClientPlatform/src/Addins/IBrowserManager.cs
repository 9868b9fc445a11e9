using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Implemented interface to DormeRo's browser manager
    /// </summary>
    public interface IBrowserManager
    {

        /// <summary>
        /// The active browser session id
        /// </summary>
        Guid? ActiveBrowserId { get; }

        /// <summary>
        /// Returns the url of a particular browser id
        /// </summary>
        /// <param name="browserId">The id of the browser</param>
        /// <returns>The url on success, otherwise null or blank</returns>
        string GetUrl(Guid? browserId);
        /// <summary>
        /// Executes a script on the loaded document
        /// </summary>
        /// <param name="browserId">The id of the browser</param>
        /// <param name="script">The javascript to execute</param>
        /// <returns>true on success else false</returns>
        bool ExecuteScriptOnPage(Guid? browserId, string script);
        /// <summary>
        /// Executes pre-javascript 'escaping'
        /// </summary>
        /// <param name="value">Value to escape</param>
        /// <returns>Javascript compatible escape sequence</returns>
        string JavaScriptStringEncode(string value);

        /// <summary>
        /// Navigates a web browser to the supplied URL
        /// </summary>
        /// <param name="browserId">The id of the browser</param>
        /// <param name="url">The url to navigate the browser to</param>
        /// <returns>true on success else false</returns>
        bool Navigate(Guid? browserId, string url);
        /// <summary>
        /// Returns a web browser to it's home page
        /// </summary>
        /// <param name="browserId"></param>
        /// <returns>true on success else false</returns>
        bool Home(Guid? browserId);
        /// <summary>
        /// Checks if the web browser can navigate forward
        /// </summary>
        /// <param name="browserId"></param>
        /// <returns>true navigation allowed on success else false</returns>
        bool CanGoForward(Guid? browserId);
        /// <summary>
        /// Navigates a web browser forward
        /// </summary>
        /// <param name="browserId"></param>
        /// <returns>true on success else false</returns>
        bool Forward(Guid? browserId);
        /// <summary>
        /// Checks if a web browser can navigate backwards
        /// </summary>
        /// <param name="browserId"></param>
        /// <returns>true navigation allowed on success else false</returns>
        bool CanGoBack(Guid? browserId);
        /// <summary>
        /// Requests a browser navigate back
        /// </summary>
        /// <param name="browserId"></param>
        /// <returns>true on success else false</returns>
        bool Back(Guid? browserId);
        /// <summary>
        /// Refreshes the current page loaded in a browser
        /// </summary>
        /// <param name="browserId"></param>
        /// <param name="ignoreCache">if true will not use cached information</param>
        /// <returns>true on success else false</returns>
        bool Refresh(Guid? browserId, bool ignoreCache = false);

        /// <summary>
        /// Event triggered when a browser has a script error
        /// </summary>
        event EventHandler<ScriptErrorEventArgs> ScriptErrorOccurred;

        /// <summary>
        /// Event triggered before a file is downloaded
        /// </summary>
        event DormeRo.Client.Platform.Addins.BeforeFileDownloadDelegate BeforeFileDownload;

        /// <summary>
        /// Event triggered to provide downloaded file progress
        /// </summary>
        event DormeRo.Client.Platform.Addins.FileDownloadProgressDelegate FileDownloadProgress;
        
    }
}
