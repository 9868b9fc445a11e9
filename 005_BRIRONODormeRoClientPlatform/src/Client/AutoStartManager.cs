using System;
using System.Diagnostics;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    /// <summary>
    /// Starts the programs that the settings list to run with the client (general.autoStartProcs),
    /// each with its parameters, working folder and priority. A program that fails to start is
    /// logged and the others still start.
    /// </summary>
    internal static class AutoStartManager
    {
        public static void Init()
        {
            foreach (var proc in Globals.Settings.general.autoStartProcs)
            {
                if (string.IsNullOrWhiteSpace(proc.path))
                    continue;
                try
                {
                    var p = Process.Start(new ProcessStartInfo(proc.path, proc.parameters ?? "")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = string.IsNullOrEmpty(proc.workingDirectory) ? Environment.CurrentDirectory : proc.workingDirectory,
                    });
                    if (p != null && proc.processPriority != ProcessPriorityClass.Normal)
                        p.PriorityClass = proc.processPriority;
                }
                catch (Exception ex)
                {
                    Log.Err("Could not start the auto-start program '" + proc.path + "'.  " + ex.Message);
                }
            }
        }
    }
}
