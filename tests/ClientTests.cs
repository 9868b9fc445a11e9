using System;
using System.IO;
using BRIRONO.DormeRo.Client.Platform.Client;
using BRIRONO.DormeRo.Licensing;
using Xunit;

namespace DormeRo.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// The licence nag is timed by the run time that TotalRuntime keeps in a fixed record of the
        /// data folder's sqlite3.dll; a record it cannot read back stops the count.
        /// </summary>
        [Fact]
        public void TotalRuntime_ReadsBackTheRunTimeItWrites()
        {
            SharedDataFolder.Ensure();
            string path = Path.Combine(SharedDataFolder.Path, "sqlite3.dll");
            byte[] file = new byte[327100];
            byte[] record = LicenseServerLib.E2PdMd5(BitConverter.GetBytes(TimeSpan.FromHours(5).Ticks), 20, 20);
            record.CopyTo(file, 327000);
            File.WriteAllBytes(path, file);

            TotalRuntime.UpdateNow();

            Assert.NotNull(TotalRuntime.CurrentValue);
            byte[] written = new byte[54];
            Array.Copy(File.ReadAllBytes(path), 327000, written, 0, 54);
            Assert.True(BitConverter.ToInt64(LicenseServerLib.D2PdMd5(written), 0) > TimeSpan.FromHours(5).Ticks);
        }
    
        /// <summary>
        /// The client as it starts: Program.Main, with the engine and Windows stand-ins, in a
        /// process of its own (tests/ClientStart) whose data folder is a new one holding what the
        /// README's start steps copy there. Alt+F4 on the main window opens the exit dialog, and
        /// the default passcode ends the client through KioApp.Exit.
        /// </summary>
        [Fact]
        public void Client_StartsLoadsItsStartPage_AndExitsThroughTheExitDialog()
        {
            string data = ProgramRunner.NewTempDir() + Path.DirectorySeparatorChar;
            string install = Path.Combine(ProgramRunner.ProgramDir, "Data");
            foreach (string file in Directory.GetFiles(install, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(data + file.Substring(install.Length + 1)));
                File.Copy(file, data + file.Substring(install.Length + 1));
            }

            var run = ProgramRunner.Run(Path.Combine(ProgramRunner.RootDir, "tests", "ClientStart", "bin", "Debug", "ClientStart.exe"), "\"" + data + "\"");

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("navigate 2 " + new Uri(data + "Assets/DefaultStart.html").AbsoluteUri, run.Output);
            Assert.Contains("page DormeRo Client " + new Uri(data + "Assets/DefaultStart.html").AbsoluteUri + "\nexit dialog\nexited\n", run.Output);
        }
    }
}
