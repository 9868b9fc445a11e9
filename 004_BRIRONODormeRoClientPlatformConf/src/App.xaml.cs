/*
 * Wires the WPF application into single-instance handling and the taskbar jump list. Startup
 * builds the jump list, shuts down when no main window exists, and otherwise forwards its own
 * command line through GlobalEvents; arguments from a later launch come through
 * SignalExternalCommandLineArgs by the same route, flagged false instead of true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shell;
using System.IO;
using System.Reflection;
using BRIRONO.DormeRo.Client.Platform.Shared;
using Microsoft.Shell;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    internal partial class App : Application, ISingleInstanceApp
    {
        #region BRIRONO SINGLE INSTANCE IMPLEMENTATION

        bool ISingleInstanceApp.SignalExternalCommandLineArgs(IList<string> args)
        {
            // Tell the rest of the app about the new args.
            GlobalEvents.OnExternalCommandReceived(args, false, this);

            // Return true to bring window to the foreground on this instance.
            return true;
        }

        #endregion

        public void InitJumpList()
        {
            // Focus our Jump List items for this App/Window
            var jumpList = JumpList.GetJumpList(this);
            // GetJumpList gives null when no list is attached yet, so a new one is made that shows
            // recent items and hides frequent ones.
            if (jumpList == null)
            {
                jumpList = new JumpList
                {
                    ShowFrequentCategory = false,
                    ShowRecentCategory = true
                };
            }
            JumpList.SetJumpList(this, jumpList);

            // Default Tasks
            #region Tasks

            var jumpItem = new JumpTask
            {
                Title = "Run DormeRo Client",
                Description = "Runs the DormeRo Client.",
                WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
            };
            // Paths are joined with a literal backslash, so the client executable and its icon
            // must sit beside the entry assembly.
            jumpItem.ApplicationPath = jumpItem.WorkingDirectory + "\\DormeRo Client.exe";
            jumpItem.IconResourcePath = jumpItem.WorkingDirectory + "\\Assets\\DormeRo.ico";
            jumpItem.CustomCategory = "Tasks";
            jumpList.JumpItems.Add(jumpItem);

            jumpItem = new JumpTask
            {
                Title = "Open User Data Directory",
                Description = "Opens the DormeRo Client user data directory.",
                WorkingDirectory = Globals.DefaultUserDataDirectory,
            };
            // The task targets the user data directory itself, so launching it opens that folder,
            // shown with explorer.exe's first icon.
            jumpItem.ApplicationPath = jumpItem.WorkingDirectory;
            jumpItem.IconResourcePath = "%windir%\\explorer.exe";
            jumpItem.IconResourceIndex = 0;
            jumpItem.CustomCategory = "Tasks";
            jumpList.JumpItems.Add(jumpItem);

            #endregion

            // Listeners receive the list before Apply, so any items they add are published along
            // with the two tasks above.
            GlobalEvents.OnInitJumpList(jumpList, null);
            jumpList.Apply();
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Let everyone know what's going on.
            GlobalEvents.OnWindowsSessionEnding(e, sender);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The jump list is built before the MainWindow check, so it is applied even when
            // startup then shuts down.
            InitJumpList();

            // Initial Args
            if (MainWindow == null)
            {
                Shutdown();
                return;
            }
            // Start with my App, the rest of the arguments.
            var args = new List<string>(e.Args);
            // The entry assembly path goes in at index 0 so the list matches a full command line.
            args.Insert(0, Assembly.GetEntryAssembly().Location);
            GlobalEvents.OnExternalCommandReceived(args, true, this);
        }
    }
}
