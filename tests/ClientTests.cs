using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BRIRONO.DormeRo.Client.Platform.Client;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Licensing;
using Xunit;
using Globals = BRIRONO.DormeRo.Client.Platform.Shared.Globals;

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
            using (var client = new ClientProcess(new KioSettings(), "altf4"))
            {
                client.Expect("navigate 2 " + client.StartPage);
                client.Expect("page DormeRo Client " + client.StartPage);
                client.Expect("exit dialog");
                client.Expect("exited");
                Assert.Equal(0, client.End());
            }
        }

        /// <summary>
        /// What a page does, as the engine stand-in takes it from its input: script calls that the
        /// scripting list lets through or refuses, links that the browsing list blocks or lets go,
        /// and the exit prompt of the JavaScript API.
        /// </summary>
        [Fact]
        public void PageActions_ScriptCallsAndLinks_FollowTheAccessLists_ExitPromptEndsTheClient()
        {
            var settings = new KioSettings();
            settings.security.browsingACL.defaultActions = KioBrowsingACLBase.AclActions.Allow;
            settings.security.browsingACL.domainList.Add(new KioUrlACLBase<KioBrowsingACLBase.AclActions>.DomainEntry { domain = "blocked.example", defaultActions = KioBrowsingACLBase.AclActions.Block });
            using (var client = new ClientProcess(settings))
            {
                string pageFile = Path.Combine(ProgramRunner.NewTempDir(), "page.html"), page = new Uri(pageFile).AbsoluteUri;
                File.WriteAllText(pageFile, "<title>Own page</title>");
                client.Expect("page DormeRo Client");

                client.Send("2 call KioApp.GetProperty(\"StartPage\")");
                Assert.Equal("result 2 \"" + client.StartPage + "\"", client.Expect("result 2"));
                client.Send("2 link http://blocked.example/");
                client.Expect("cancelled 2 http://blocked.example/");
                client.Send("2 link " + page);
                client.Expect("loaded 2 " + page);
                client.Send("2 call KioApp.GetProperty(\"StartPage\")");
                client.Expect("script error 2 Call denied by scripting ACL: KioApp.GetProperty");

                client.Send("2 link " + client.StartPage);
                client.Expect("loaded 2 " + client.StartPage);
                client.Send("2 call KioApp.ExitPrompt()");
                client.Expect("exit dialog");
                client.Expect("exited");
                Assert.Equal(0, client.End());
            }
        }

        /// <summary>
        /// A popup opened as a tab under the ForceTabs popup mode, a confirm dialog answered, and
        /// a download written to the session's download folder.
        /// </summary>
        [Fact]
        public void PageActions_PopupAsTab_ConfirmAnswered_DownloadWritten()
        {
            var settings = new KioSettings();
            settings.browser.popupMode = KioSettings.Browser.PopupModes.ForceTabs;
            settings.browser.downloadManager.rules.Add(new KioSettings.Browser.DownloadManager.DownloadRule { name = "Text", mimeType = "text/plain", action = KioSettings.Browser.DownloadManager.DownloadRule.Action.Download });
            using (var client = new ClientProcess(settings))
            {
                string file = Path.Combine(ProgramRunner.NewTempDir(), "report.txt");
                File.WriteAllText(file, "quarterly figures");
                client.Expect("page DormeRo Client");

                client.Send("2 popup " + client.StartPage);
                Assert.Equal("popup 2 4 tab " + client.StartPage, client.Expect("popup 2"));
                client.Expect("loaded 4 " + client.StartPage);

                client.Send("2 confirm Leave this page?");
                client.Expect("answered");
                client.Expect("dialog 2 1");

                client.Send("2 download " + new Uri(file).AbsoluteUri);
                // The client names it "Downloads\\<name>", which MONO_IOMAP takes as a folder.
                string written = client.Expect("download 2").Split(new[] { ' ' }, 3)[2];
                Assert.StartsWith(client.Data + "UserData/DormeRo_Client_Platform/SystemSessions/0/SessionTempData/Downloads\\report.txt ", written);
                Assert.Equal("quarterly figures", File.ReadAllText(written.Substring(0, written.LastIndexOf(' ')).Replace('\\', '/')));
            }
        }

        /// <summary>
        /// The client started by tests/ClientStart with a new data folder holding out/Data and the
        /// given settings (its user and session data beneath it); lines go to its standard input,
        /// and its output is read line by line.
        /// </summary>
        sealed class ClientProcess : IDisposable
        {
            readonly Process _process;
            readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            readonly List<string> _seen = new List<string>();
            public readonly string Data = ProgramRunner.NewTempDir() + Path.DirectorySeparatorChar;
            public string StartPage { get { return new Uri(Data + "Assets/DefaultStart.html").AbsoluteUri; } }

            public ClientProcess(KioSettings settings, string flags = "")
            {
                string install = Path.Combine(ProgramRunner.ProgramDir, "Data");
                foreach (string file in Directory.GetFiles(install, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Data + file.Substring(install.Length + 1)));
                    File.Copy(file, Data + file.Substring(install.Length + 1));
                }
                Directory.CreateDirectory(Data + "UserData");
                settings.ToJSONFile(Data + Globals.DefaultSettingsFilename);
                var start = ProgramRunner.StartInfo(Path.Combine(ProgramRunner.RootDir, "tests", "ClientStart", "bin", "Debug", "ClientStart.exe"),
                    "\"" + Data + "\" " + flags, new Dictionary<string, string> { { "XDG_DATA_HOME", Data + "UserData" } });
                _process = Process.Start(start);
                _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
                _process.ErrorDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            public void Send(string line)
            {
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            /// <summary>The next line that starts with the text; fails after 30 s with what was read.</summary>
            public string Expect(string start)
            {
                var clock = Stopwatch.StartNew();
                while (_lines.TryTake(out string line, TimeSpan.FromSeconds(30) - clock.Elapsed))
                {
                    _seen.Add(line);
                    if (line.StartsWith(start))
                        return line;
                }
                throw new Xunit.Sdk.XunitException("No line \"" + start + "\" in:\n" + string.Join("\n", _seen));
            }

            public int End()
            {
                if (!_process.WaitForExit(30000))
                    _process.Kill();
                return _process.ExitCode;
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                    _process.Kill();
                _process.Dispose();
            }
        }
    }
}
