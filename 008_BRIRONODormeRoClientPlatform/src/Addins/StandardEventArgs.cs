using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Represents a class containing information about the ScriptError event.
    /// </summary>
    [Serializable]
    public class ScriptErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the ID of the browser that raised the event.
        /// </summary>
        /// <value>The browser identifier.</value>
        public Guid BrowserId { get; internal set; }

        /// <summary>
        /// Gets the line number at which the script failed.
        /// </summary>
        /// <value>The line number.</value>
        public int LineNumber { get; internal set; }

        /// <summary>
        /// Gets the column number at which the script failed.
        /// </summary>
        /// <value>The column number.</value>
        public int ColumnNumber { get; internal set; }

        /// <summary>
        /// Gets a message that describes the exception that was raised as a result of the script failure.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; internal set; }

        /// <summary>
        /// Gets the name of the resource that the script failed in.
        /// </summary>
        /// <value>The name of the resource.</value>
        public string ResourceName { get; internal set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // The suffix is added only when ResourceName is not null, so a null name drops the
            // whole " in ..." part. An empty name still adds " in " with nothing after it. For
            // example, Message "x is undefined", LineNumber 3, ColumnNumber 5 and ResourceName
            // "page.js" give "x is undefined on line 3, column 5 in page.js". With a null
            // ResourceName the same values give "x is undefined on line 3, column 5". A null
            // Message adds no text, so the result then starts with " on line". The line and column
            // numbers are printed exactly as stored, so zero or negative values appear unchanged.
            return $"{Message} on line {LineNumber}, column {ColumnNumber}{(ResourceName != null ? " in " + ResourceName : "")}";
        }
    }

    /// <summary>
    /// Represents a class containing information about the BeforeFileDownload event.
    /// </summary>
    [Serializable]
    public class BeforeFileDownloadEventArgs : MarshalByRefObject
    {
        /// <summary>
        /// Gets the ID of the browser that raised the event.
        /// </summary>
        /// <value>The browser identifier.</value>
        public Guid BrowserId { get; internal set; }

        /// <summary>
        /// Gets the ID of this event.
        /// </summary>
        /// <value>The identifier.</value>
        public int Id { get; internal set; }

        /// <summary>
        /// Gets the mime type of the file being downloaded.
        /// </summary>
        /// <value>The type of the MIME.</value>
        public string MimeType { get; internal set; }

        /// <summary>
        /// Gets the URL of the file being downloaded.
        /// </summary>
        /// <value>The URL.</value>
        public string Url { get; internal set; }

        /// <summary>
        /// Gets the URI the file was originally hosted at.
        /// </summary>
        /// <value>The original URI.</value>
        public string OriginalUrl { get; internal set; }

        /// <summary>
        /// Gets the size of the file being downloaded.
        /// </summary>
        /// <value>The size.</value>
        public long Size { get; internal set; }

        /// <summary>
        /// Gets or sets the path in which the file will be downloaded.
        /// </summary>
        /// <value>The destination path.</value>
        public string DestinationPath { get; set; }

        /// <summary>
        /// Gets or sets what action should be taken when the file is being downloaded.
        /// </summary>
        /// <value>The action.</value>
        public DownloadRuleAction Action { get; set; }
    }
}
