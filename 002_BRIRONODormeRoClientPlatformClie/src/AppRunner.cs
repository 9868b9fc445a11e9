/*
 * Starts another program from its own command line, reporting the outcome only as exit code 0 or
 * 1.
 */
using System;
using System.Diagnostics;

namespace BRIRONO.DormeRo.Client.Platform.Client.AppRunner
{
    static class AppRunner
    {
        [STAThread]
        static void Main()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // Element 0 is this executable, so missing arguments throw here and exit with 1.
                Process.Start(args[1], args[2]);
                Environment.Exit(0);
            }
            catch (Exception)
            {
                Environment.Exit(1);
            }
        }
    }
}
