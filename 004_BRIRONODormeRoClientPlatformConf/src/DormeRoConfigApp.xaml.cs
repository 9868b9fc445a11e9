namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using System.Windows.Media.Animation;
    using System.Windows.Media;
    using System.Windows.Interop;
    using BRIRONO.DormeRo.Client.Platform.Shared;

    /// <summary>
    /// Set of flags for special kws ssl ignore options used by the managed mini-service
    /// </summary>
    [Flags]
    public enum KwsSslIgnoreFlags
    {
        /// <summary>
        /// Default, default (tight) ssl checking
        /// </summary>
        None = 0,

        /// <summary>
        /// Ignores common name (CN) name mismatches in the certificate
        /// </summary>
        CN = 1,

        /// <summary>
        /// Ignores certificate not valid dates (cert is not yet valid, or cert is expired)
        /// </summary>
        DATE = 2,

        /// <summary>
        /// Ignores unknown authority mismatches, sometimes caused by a certificate being self-signed
        /// </summary>
        CA = 4,
    }

    /// <summary>
    /// Lists the options for the shell to be loaded by the Windows Interface feature when the DormeRo Client is started
    /// </summary>
    public enum WindowsShellTypes
    {
        /// <summary>
        /// Loads the Explorer shell (typical Windows shell)
        /// </summary>
        Explorer = 0,

        /// <summary>
        /// Loads the DormeRo shell
        /// </summary>
        DormeRo = 1,

        /// <summary>
        /// Loads a custom shell based upon a settings value
        /// </summary>
        Custom = 2
    }

    /// <summary>
    /// Lists the options for the GPS Coordinate modes
    /// </summary>
    public enum GeolocationModesCF
    {
        /// <summary>
        /// Disables the feature
        /// </summary>
        Disable,

        /// <summary>
        /// Enables the feature, specifying coordinates using a fixed value
        /// </summary>
        Static,

        /// <summary>
        /// Enables the feature, automatically calculating coorindates using the Google Geocoding API
        /// </summary>
        GoogleAPI
    }

    /// <summary>
    /// Defines a set of methods which can be called by the view model in response to actions by the user.  Methods defined here are implemented in the view.
    /// </summary>
    internal interface IMainViewCallbacks
    {
        /// <summary>
        /// Callback to receive an export file path
        /// </summary>
        /// <param name="filePath">Out parameter to receive the selected file path</param>
        /// <returns>True on success, else False</returns>
        bool GetExportFilePath(out string filePath);

        /// <summary>
        /// Callback to receive an import file path
        /// </summary>
        /// <param name="filePath">Out parameter to receive the selected file path</param>
        /// <returns>True on success, else False</returns>
        bool GetImportFilePath(out string filePath);


        /// <summary>
        /// Callback to receive an import image file path
        /// </summary>
        /// <param name="filePath">Out parameter to receive the selected file path</param>
        /// <returns>True on success, else False</returns>
        bool GetImportImageFilePath(out string filePath);


        /// <summary>
        /// Callback to receive a generic file path
        /// </summary>
        /// <param name="filePath">Out parameter to receive the selected file path</param>
        /// <param name="szFilter">The filter</param>
        /// <param name="szDefaultExt">Default extension</param>
        /// <param name="szInitialDir">Initial Directroy</param>
        /// <returns>True on success, else False</returns>
        bool GetPathViaOpenDialog(out string filePath, string szFilter, string szDefaultExt, string szInitialDir = "");

        /// <summary>
        /// Callback to receive a folder path
        /// </summary>
        /// <param name="folderPath">Out parameter to receive the selected folder path</param>
        /// <returns>True on success, else False</returns> 
        bool GetFolderPath(out string folderPath);

       /// <summary>
        /// Shows the specified messages seamlessly with or without standard WPF Window (user control over feature in file config)
        /// that changes the graphics card render option (user control over feature in file config).
        /// </summary>
       /// <param name="messageBoxText">A string that specifies the text to display.</param>
       /// <param name="caption">A string that specifies the title bar caption to display.</param>
       /// <param name="button">A <see cref="MessageBoxButton"/> value that specifies which button or buttons to display.</param>
       /// <param name="icon">A <see cref="MessageBoxImage"/> value that specifies the icon to display.</param>
       /// <returns>A <see cref="MessageBoxResult"/> value that specifies which message box button is clicked by the user.</returns>
        MessageBoxResult MessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon);

        /// <summary>
        /// Shows the specified messages seamlessly with or without standard WPF Window (user control over feature in file config)
        /// that changes the graphics card render option (user control over feature in file config).
        /// </summary>
        /// <param name="messageBoxText">A string that specifies the text to display.</param>
        /// <param name="caption">A string that specifies the title bar caption to display.</param>
        /// <param name="button">A <see cref="MessageBoxButton"/> value that specifies which button or buttons to display.</param>
        /// <param name="icon">A <see cref="MessageBoxImage"/> value that specifies the icon to display.</param>
        /// <param name="defaultResult">A <see cref="MessageBoxResult"/> value that specifies the default result of the operation.</param>
        /// <returns>A <see cref="MessageBoxResult"/> value that specifies which message box button is clicked by the user.</returns>
        MessageBoxResult MessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

        /// <summary>
        /// Callback to have the user specify a font, using the standard windows font dialog
        /// </summary>
        /// <param name="SelectedFont">The currently selected font</param>
        /// <returns>Returns the selected font, or null if the dialog cancelled</returns>
        System.Drawing.Font GetFontSelection(System.Drawing.Font SelectedFont);

        /// <summary>
        /// Callback to have the user specify the current client certificate, using the standard windows client cert dialog
        /// </summary>
        /// <param name="ccd">The current client cert detail, this method updates the instance with new settings OR disables client cert</param>
        void GetClientCertificate(MachineSettings.ClientCertificateDetails ccd);

        /// <summary>
        /// Callback to close the config tool
        /// </summary>
        void Close();
    }

    /// <summary>
    /// Set of flags for the DormeRo Client Config Tool internal test options
    /// </summary>
    [Flags]
    internal enum ConfigToolRenderOptions : long
    {
        /// <summary>
        /// No options enabled
        /// </summary>
        None = 0,

        /// <summary>
        /// Enables the FrameRate30 option
        /// </summary>
        FrameRate30 = 0x0001,

        /// <summary>
        /// Enables the ForceSoftwareRendering option
        /// </summary>
        ForceSoftwareRendering = 0x0002,

        /// <summary>
        /// Enables the UseStandardMessageBox option
        /// </summary>
        UseStandardMessageBox = 0x0004,

        /// <summary>
        /// Enables the ToggleTouchMode option
        /// </summary>
        ToggleTouchMode = 0x0008,

        /// <summary>
        /// Specifies the default/recommended settings for these options
        /// </summary>
        Default = FrameRate30
    }
}
