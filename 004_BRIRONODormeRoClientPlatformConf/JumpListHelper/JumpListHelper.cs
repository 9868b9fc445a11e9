using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// Started by a recent-package jump-list task with /import="&lt;path&gt;": starts the config
    /// tool beside it with the same arguments, which imports the package (or hands the import to
    /// the tool already running).
    /// </summary>
    static class JumpListHelper
    {
        static void Main(string[] args)
        {
            string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DormeRo Config.exe");
            Process.Start(tool, string.Join(" ", args.Select(a => a.Contains(' ') && a.Contains('=') ? a.Substring(0, a.IndexOf('=') + 1) + "\"" + a.Substring(a.IndexOf('=') + 1) + "\"" : a)));
        }
    }
}
