using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shell;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Events of the whole tool: command lines (the tool's own, or one handed on by a later start),
    /// the end of the Windows session, the jump list being built and the auto-save about to run.
    /// </summary>
    internal static class GlobalEvents
    {
        public enum AutoSaveReason { Deactivated, Closed, SessionEnding }

        public class ExternalCommandReceivedArgs : EventArgs
        {
            public ExternalCommandReceivedArgs(IList<string> args, bool isFirstInstance)
            {
                Args = args;
                IsFirstInstance = isFirstInstance;
            }

            public IList<string> Args { get; private set; }
            public bool IsFirstInstance { get; private set; }
        }

        public static event EventHandler<ExternalCommandReceivedArgs> ExternalCommandReceived;
        public static event SessionEndingCancelEventHandler WindowsSessionEnding;
        public static event Action<JumpList, object> InitJumpList;
        public static event Action<KioSettings, ConfigToolSettings, MachineSettings, AutoSaveReason, object> BeforeAutoSave;

        public static void OnExternalCommandReceived(IList<string> args, bool isFirstInstance, object sender)
        {
            ExternalCommandReceived?.Invoke(sender, new ExternalCommandReceivedArgs(args, isFirstInstance));
        }

        public static void OnWindowsSessionEnding(SessionEndingCancelEventArgs e, object sender)
        {
            WindowsSessionEnding?.Invoke(sender, e);
        }

        public static void OnInitJumpList(JumpList jumpList, object sender)
        {
            InitJumpList?.Invoke(jumpList, sender);
        }

        public static void OnBeforeAutoSave(KioSettings settings, ConfigToolSettings configSettings, MachineSettings machineSettings, AutoSaveReason reason, object sender)
        {
            BeforeAutoSave?.Invoke(settings, configSettings, machineSettings, reason, sender);
        }
    }
}
