using System;
using System.Linq;
using System.Windows;
using System.Drawing;

namespace BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI
{
    /// <summary>
    /// Implemented by DormeRo to ship to config UI addins
    /// </summary>
    public interface IConfigUIHost
    {

        /// <summary>
        /// DormeRo major version number
        /// </summary>
        Version HostVersion { get; }
        
        /// <summary>
        /// The DormeRo build number
        /// </summary>
        int HostRevision { get; }
        
        /// <summary>
        /// DormeRo user data directory
        /// </summary>
        string UserDataDirectory { get; }

        /// <summary>
        /// Implemented interface that allows writing to the DormeRo event log
        /// </summary>
        IEventLog EventLog { get; }

        /// <summary>
        /// interface providing access to DormeRo's settings manager
        /// </summary>
        Configuration.ISettingsManager SettingsManager { get; }

        /// <summary>
        /// Implemented interface providing access to DormeRo UI functions
        /// </summary>
        IHostUICallbacks HostUICallbacks { get; }

    }


    /// <summary>
    /// Implemented by DormeRo to handle callbacks from configuration UI addins
    /// </summary>
    public interface IHostUICallbacks
    {

        /// <summary>
        /// Request to open a file select dialog for the user
        /// </summary>
        /// <param name="filePath">Output value of the selected file</param>
        /// <param name="szFilter">The filter to apply to the dialog</param>
        /// <param name="szDefaultExt">Preferred default extension</param>
        /// <param name="szInitialDir">Initial directory that the dialog starts at</param>
        /// <returns>true if a file is selected else false</returns>
        bool GetPathViaOpenDialog(out string filePath, string szFilter, string szDefaultExt, string szInitialDir);
        /// <summary>
        /// Request to open a folder browser dialog for the user
        /// </summary>
        /// <param name="folderPath">Output value of the selected folder</param>
        /// <returns>true if a folder is selected else false</returns>
        bool GetFolderPath(out string folderPath);

        /// <summary>
        /// Request to open a DormeRo message box
        /// </summary>
        /// <param name="messageBoxText">text for message box</param>
        /// <param name="caption">caption for message box window</param>
        /// <param name="button">the message box buttons to use</param>
        /// <param name="icon">the message box icom to use</param>
        /// <returns>result the user selects in the message box</returns>
        System.Windows.MessageBoxResult MessageBox(string messageBoxText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon);
        
        /// <summary>
        /// Request to open a DormeRo message box
        /// </summary>
        /// <param name="messageBoxText">text for message box</param>
        /// <param name="caption">caption for message box window</param>
        /// <param name="button">the message box buttons to use</param>
        /// <param name="icon">the message box icom to use</param>
        /// <param name="defaultResult">Result to return if the user does not select a result</param>
        /// <returns>result the user selects in the message box</returns>
        System.Windows.MessageBoxResult MessageBox(string messageBoxText, string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon, System.Windows.MessageBoxResult defaultResult);

        /// <summary>
        /// Request to open a font browser dialog
        /// </summary>
        /// <param name="SelectedFont">The currently selected font</param>
        /// <returns>The new font selection or null if the user didn't pick a font</returns>
        Font GetFontSelection(Font SelectedFont);

        /// <summary>
        /// Used to turn on or off a busy indicator for a configuration control for display to the user
        /// </summary>
        /// <param name="Message">The message to display</param>
        /// <param name="Show">true if visible else false for hidden</param>
        void ShowBusyIndicator(string Message, bool Show);
    }
}
