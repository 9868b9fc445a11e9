using System.Drawing;
using System.Windows;
using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// The config tool's answers to its add-ins' UI requests: dialogs and message boxes of the main
    /// window, and its busy indicator.
    /// </summary>
    internal class CTHostUICallbacks : IHostUICallbacks
    {
        private readonly IMainViewCallbacks view;
        private readonly BusyIndicatorState busyState;

        public CTHostUICallbacks(IMainViewCallbacks view, BusyIndicatorState busyState)
        {
            this.view = view;
            this.busyState = busyState;
        }

        public bool GetPathViaOpenDialog(out string filePath, string szFilter, string szDefaultExt, string szInitialDir)
        {
            return view.GetPathViaOpenDialog(out filePath, szFilter, szDefaultExt, szInitialDir);
        }

        public bool GetFolderPath(out string folderPath)
        {
            return view.GetFolderPath(out folderPath);
        }

        public MessageBoxResult MessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return view.MessageBox(messageBoxText, caption, button, icon);
        }

        public MessageBoxResult MessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return view.MessageBox(messageBoxText, caption, button, icon, defaultResult);
        }

        public Font GetFontSelection(Font SelectedFont)
        {
            return view.GetFontSelection(SelectedFont);
        }

        /// <summary>
        /// Add-in work has no known length, so the indicator spins without a percentage.
        /// </summary>
        public void ShowBusyIndicator(string Message, bool Show)
        {
            busyState.InitByPercent(-1, Message, Show);
        }
    }
}
