using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DormeRo.Tests
{
    /// <summary>Starts a built program of the solution from the shared program folder.</summary>
    static class ProgramRunner
    {
        public static readonly string ProgramDir = Metadata("ProgramDir");
        public static readonly string RootDir = Metadata("RootDir");
        public static readonly string FrameworkRootDir = Metadata("FrameworkRootDir");

        static string Metadata(string key)
        {
            return typeof(ProgramRunner).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dormero-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static (int ExitCode, string Output) Run(string exe, string arguments, IDictionary<string, string> environment = null, int timeoutMs = 60000)
        {
            using (var process = Process.Start(StartInfo(Path.Combine(ProgramDir, exe), arguments, environment)))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(exe + " did not end");
                }
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        public static ProcessStartInfo StartInfo(string exePath, string arguments, IDictionary<string, string> environment = null)
        {
            var psi = new ProcessStartInfo(exePath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = Path.GetDirectoryName(exePath),
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (environment != null)
                foreach (var pair in environment)
                    psi.EnvironmentVariables[pair.Key] = pair.Value;
            return psi;
        }
    }
}
