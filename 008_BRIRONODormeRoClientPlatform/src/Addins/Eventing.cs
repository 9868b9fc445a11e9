using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins{
    /// <summary>
    /// Event args passed along with the events from BrowserAddin for notification of file downloading.
    /// </summary>
	[Serializable()]
    public class FileDownloadProgressEventArgs : MarshalByRefObject{
        /// <summary>Browser that is hosting this file download.</summary>
		public Guid BrowserId {get; internal set;}
        /// <summary>Unique id for this download</summary>
		public Int32 Id {get; internal set;}
        /// <summary>True if downloading this file has completed.</summary>
		public bool IsComplete {get; internal set;}
        /// <summary>Amount of the file that has been downloaded.</summary>
		public long SizeDownloaded {get; internal set;}
        /// <summary>Total size of the file being downloaded.</summary>
		public long SizeTotal {get; internal set;}
        /// <summary>Path the final file will be saved to.</summary>
		public String DestinationPath {get; internal set;}
        /// <summary>Set to True to cancel the download.</summary>
        public Boolean Cancel { get; set; }
    }

    /// <summary>
    /// Event args sent with the exit dialog event.
    /// </summary>
    public class BeforeExitDialogEventArgs : MarshalByRefObject
    {
        /// <summary>
        /// Set to true to cancel displaying the exit dialog.
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// Only code in this assembly can create these args, so addins receive them and never raise
        /// the event themselves.
        /// </summary>
        internal BeforeExitDialogEventArgs() : base()
        {
            // The dialog is shown unless a handler explicitly sets Cancel.
            Cancel = false;
        }
    }

    /// <summary>
    /// Event args sent out when the use interacts with the exit dialog.
    /// </summary>
    public class ExitDialogResultEventArgs : MarshalByRefObject
    {
        #region Response Variables

        /// <summary>
        /// The value of the password text box.
        /// </summary>
        public string PasswordValue { get; set; }

        /// <summary>
        /// Whether or not the password window supplied a valid password.
        /// </summary>
        public bool PasswordValid { get; set; }

        /// <summary>
        /// The action that the user is choosing to take.
        /// </summary>
        public ExitActions ActionType { get; set; }

        /// <summary>
        /// Array of values associated with the selected exit action.
        /// </summary>
        public string[] ActionData { get; set; }

        /// <summary>
        /// Whether or not to leave this dialog up, or make it vanish.
        /// </summary>
        public bool DismissDialog { get; set; }

        /// <summary>
        /// Whether or not this is a KioWare initiated exit. eg. SessionTimeout or EndOfSessionDialogExpired
        /// </summary>
        public bool ForcedAction { get; internal set; }

        /// <summary>
        /// Whether or not the user interacted with the exit dialog prior to (eg. SessionTimeout for whatever reason)
        /// </summary>
        public bool Silent { get; internal set; }

        #endregion Response Variables

        /// <summary>
        /// Internal so that only code in this assembly builds the result that handlers see.
        /// </summary>
        internal ExitDialogResultEventArgs()
            : base()
        {
            // Handlers can read the password, action and data without null checks, since each
            // starts empty rather than null.
            PasswordValue = "";
            PasswordValid = false;
            // The default is to take no exit action and leave the dialog up until a handler
            // changes these values.
            ActionType = ExitActions.Nothing;
            ActionData = new String[0];
            DismissDialog = false;
        }
    }

    /// <summary>
    /// Event arguments sent when the session begins.
    /// </summary>
    [Serializable()]
    public class SessionBeginEventArgs : EventArgs
    {
        /// <summary>
        /// Unique ID of the new session.
        /// </summary>
        public System.Guid SessionId { get; internal set; }

        /// <summary>
        /// Created only inside this assembly; SessionId is filled in by that code after
        /// construction.
        /// </summary>
        internal SessionBeginEventArgs() : base()
        {
        }
    }

    /// <summary>
    /// Event arguments sent when the session ends.
    /// </summary>
    [Serializable()]
    public class SessionEndEventArgs : EventArgs
    {
        /// <summary>
        /// ID of the session that is now gone.
        /// </summary>
        public Guid SessionId { get; internal set; }

        /// <summary>
        /// Created only inside this assembly; SessionId holds the session that has just ended.
        /// </summary>
        internal SessionEndEventArgs() : base()
        {
        }
    }
}
