/*
 * Only NoOp has an explicit value, so the other tasks number on as 1 to 9 in declaration order.
 * Inserting a member shifts every later value.
 */
using System.ComponentModel;


namespace BRIRONO.DormeRo.Client.Platform.Shared.Scheduling
{
    internal enum Tasks
    {
        /// <summary>
        /// Because NoOp is 0, a default-initialized Tasks value means no task.
        /// </summary>
        [Description("Task Disabled - Do Nothing")]
        NoOp = 0,
        [Description("Display Sleep")]
        AllowScreenSleep,
        [Description("Kiosk Sleep")]
        AllowKioskSleep,
        [Description("Shutdown Kiosk")]
        ShutdownKiosk,
        [Description("Reboot Kiosk")]
        RestartKiosk,
        [Description("Restart KioWare")]
        RestartKioWare,
        [Description("Content Update")]
        ContentUpdate,
        [Description("Stats Upload")]
        StatsUpload,
        [Description("App Log Upload")]
        AppLogUpload,
        [Description("Upload User File")]
        UploadUserFile
    }
}
