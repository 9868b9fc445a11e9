using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using BRIRONO.DormeRo.Client.Platform.Service;
using BRIRONO.DormeRo.Client.Platform.Service.ServiceSessionApp;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;
using Xunit;

namespace DormeRo.Tests
{
    public class ServiceTests
    {
        /// <summary>The service as the service host runs it: OnStart and OnStop.</summary>
        class Watchdog : ClientService
        {
            public void Start() { OnStart(new string[0]); }
            public void End() { OnStop(); }
        }

        /// <summary>A shell command that writes its process id to the file, then waits.</summary>
        static string Waiter(string pidFile)
        {
            return "/bin/sh " + WaiterArguments(pidFile);
        }

        static string WaiterArguments(string pidFile)
        {
            return "-c \"echo $$ > '" + pidFile + "'; exec sleep 60\"";
        }

        static int WaitForPid(string pidFile, int notPid = 0)
        {
            for (int i = 0; i < 150; i++)
            {
                if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out int pid) && pid != notPid)
                    return pid;
                Thread.Sleep(100);
            }
            return 0;
        }

        static bool IsGone(int pid)
        {
            try
            {
                return File.ReadAllText("/proc/" + pid + "/stat").Split(')').Last().Trim().StartsWith("Z");
            }
            catch (IOException)
            {
                return true;
            }
        }

        static Process StartWaiter(string pidFile)
        {
            var process = Process.Start(new ProcessStartInfo("/bin/sh", WaiterArguments(pidFile)) { UseShellExecute = false });
            WaitForPid(pidFile);
            return process;
        }

        [Fact]
        public void Switches_RunInTheirFixedOrder_AndEndAsMonoLetsThem()
        {
            // Stop runs before start whatever the order given; ServiceController fails on Mono.
            var stopStart = ProgramRunner.Run("KWCPSvc.exe", "/s -SS");
            Assert.Equal(29555 & 0xFF, stopStart.ExitCode);
            Assert.Contains("TryStop failed", stopStart.Output);
            Assert.DoesNotContain("TryStart", stopStart.Output);

            Assert.Equal(0, ProgramRunner.Run("KWCPSvc.exe", "/U").ExitCode);

            // Event log sources are created first, also for /i; Mono's event log has no size policy.
            var install = ProgramRunner.Run("KWCPSvc.exe", "/i");
            Assert.Equal(6514028 & 0xFF, install.ExitCode);
            Assert.Contains("Failed to create event log source", install.Output);
        }

        [Fact]
        public void RunAsService_OnStartAndOnStop()
        {
            string dir = ProgramRunner.NewTempDir();
            var env = new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + dir } };
            var psi = ProgramRunner.StartInfo("/usr/bin/mono-service", "--no-daemon -l:" + Path.Combine(dir, "svc.lock") + " KWCPSvc.exe", env);
            psi.WorkingDirectory = ProgramRunner.ProgramDir;
            using (var service = Process.Start(psi))
            {
                Func<string> log = () => string.Join("\n", Directory.GetFiles(dir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
                for (int i = 0; i < 100 && !log().Contains("Service started."); i++)
                    Thread.Sleep(100);
                Assert.Contains("Service started.", log());

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                Assert.Contains("Service stopped.", log());
            }
        }

        [Fact]
        public void Watchdog_RestartsAnInstanceThatDies_NotOneThatExited_AndRunsCommandLines()
        {
            string dir = ProgramRunner.NewTempDir();
            var service = new Watchdog();
            IClientMonSvc monitor = service;
            service.Start();
            try
            {
                string crashFile = Path.Combine(dir, "crash.pid");
                var crashing = StartWaiter(crashFile);
                Assert.Equal(1, monitor.RegisterInstance(crashing.Id, 0, Waiter(crashFile), dir, true, TimeSpan.Zero));
                crashing.Kill();
                int restarted = WaitForPid(crashFile, crashing.Id);
                Assert.NotEqual(0, restarted);

                string ran = Path.Combine(dir, "ran.txt");
                int commandPid = monitor.ExecuteCommandLine(restarted, "/bin/sh -c \"echo ran > '" + ran + "'\"", dir, false);
                Assert.True(commandPid > 0);
                for (int i = 0; i < 50 && !File.Exists(ran); i++)
                    Thread.Sleep(100);
                Assert.Equal("ran", File.ReadAllText(ran).Trim());

                Assert.Equal(0, monitor.ExitInstance(restarted));
                string exitFile = Path.Combine(dir, "exit.pid");
                var exiting = StartWaiter(exitFile);
                monitor.RegisterInstance(exiting.Id, 0, Waiter(exitFile), dir, true, TimeSpan.Zero);
                Assert.Equal(0, monitor.ExitInstance(exiting.Id));
                exiting.Kill();
                Thread.Sleep(3000);
                Assert.Equal(exiting.Id, WaitForPid(exitFile));
                OS_Win.TerminateProcessTree(Process.GetProcessById(restarted), 0);
            }
            finally
            {
                service.End();
            }
        }

        [Fact]
        public void Watchdog_HeartbeatsKeepAnInstance_SilenceEndsAndRestartsIt()
        {
            string dir = ProgramRunner.NewTempDir();
            string pidFile = Path.Combine(dir, "hang.pid");
            var service = new Watchdog();
            IClientMonSvc monitor = service;
            service.Start();
            try
            {
                var instance = StartWaiter(pidFile);
                monitor.RegisterInstance(instance.Id, 0, Waiter(pidFile), dir, false, TimeSpan.FromSeconds(2));
                for (int i = 0; i < 16; i++)
                {
                    Assert.True(monitor.HeartbeatInstance(instance.Id));
                    Thread.Sleep(250);
                }
                Assert.False(instance.HasExited);

                int restarted = WaitForPid(pidFile, instance.Id);
                Assert.True(instance.HasExited);
                Assert.NotEqual(0, restarted);
                monitor.ExitInstance(restarted);
                OS_Win.TerminateProcessTree(Process.GetProcessById(restarted), 0);
            }
            finally
            {
                service.End();
            }
        }

        [Fact]
        public void UrgentEventQueue_KeepsTheNewest500_WithoutDuplicates()
        {
            IClientMonSvc monitor = new Watchdog();
            var created = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            for (int n = 1; n <= 510; n++)
                monitor.EnqueueUrgentEventLog(new SendEventLogTask.EventLogEntry { LogNumber = n, TimeCreated = created });
            monitor.EnqueueUrgentEventLog(new SendEventLogTask.EventLogEntry { LogNumber = 510, TimeCreated = created });

            Assert.True(monitor.TryPeekUrgentEventLog(out var first));
            Assert.Equal(11, first.LogNumber);
            var numbers = new List<long>();
            while (monitor.TryDequeueUrgentEventLog(out var entry))
                numbers.Add(entry.LogNumber);
            Assert.Equal(Enumerable.Range(11, 500).Select(n => (long)n), numbers);
        }

        [Fact]
        public void SessionHelper_ExecutesAndEndsAProcessTree()
        {
            var helper = (ServiceSessionApp)FormatterServices.GetUninitializedObject(typeof(ServiceSessionApp));
            string childFile = Path.Combine(ProgramRunner.NewTempDir(), "child.pid");

            int pid = helper.Execute("/bin/sh", "-c \"sleep 60 & echo $! > '" + childFile + "'; wait\"");
            int child = WaitForPid(childFile);
            Assert.NotEqual(0, child);

            helper.TerminateProcessTree(pid, 0);
            for (int i = 0; i < 50 && !(IsGone(pid) && IsGone(child)); i++)
                Thread.Sleep(100);
            Assert.True(IsGone(pid) && IsGone(child));
        }

        [Fact]
        public void SessionAppComm_RefusesUnsignedCallers()
        {
            // The channel to the helper is opened only after Validate.VC lets the caller on.
            var open = typeof(SessionAppComm).GetMethod("_Open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var refused = Assert.Throws<System.Reflection.TargetInvocationException>(() => open.Invoke(null, null));
            Assert.IsType<InvalidOperationException>(refused.InnerException);
        }
    }
}
