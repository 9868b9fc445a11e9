using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BRIRONO.DormeRo.Client.Platform.Client;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;
using BRIRONO.Shared.UtilityLib;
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
        /// A page's passcode leaves no dialog behind: the exit prompt opens the exit dialog, its
        /// Cancel closes it, and the next prompt opens it again.
        /// </summary>
        [Fact]
        public void Exit_PagePasscodeLeavesNoDialog_CancelClosesTheExitDialog()
        {
            using (var client = new ClientProcess(new KioSettings(), "cancel"))
            {
                client.Expect("page DormeRo Client");
                client.Send("2 call KioApp.ExitActionHandler(\"1111\")");
                Assert.Equal("result 2 0", client.Expect("result 2"));
                client.Send("2 call KioApp.ExitPrompt()");
                client.Expect("exit dialog cancelled");
                client.Send("2 call KioApp.ExitPrompt()");
                client.Expect("exit dialog");
                client.Expect("exited");
            }
        }

        /// <summary>
        /// Esc closes the exit dialog, whose focused text box goes with it; Alt+F4 on the main
        /// window then opens the dialog again.
        /// </summary>
        [Fact]
        public void Exit_AltF4AfterEscClosedTheExitDialog()
        {
            using (var client = new ClientProcess(new KioSettings(), "escape"))
            {
                client.Expect("exit dialog escaped");
                client.Expect("exit dialog");
                client.Expect("exited");
            }
        }

        /// <summary>
        /// Unlicensed, the nag shows 60 s after the start for 15 s, and comes again after the wait
        /// that the run time gives (75 s from a run time of 500 hours). The client's own taskbar is
        /// shown all the while (the system's hidden, so the work area is set): the client lives on.
        /// </summary>
        [Fact]
        public void LicenceNag_ComesAgain_WithTheTaskbarShown()
        {
            var settings = new KioSettings();
            settings.userInterface.showTaskbar = true;
            settings.userInterface.hideSystemTaskbar = true;
            using (var client = new ClientProcess(settings, prepare: data =>
            {
                byte[] file = File.ReadAllBytes(data + "sqlite3.dll");
                LicenseServerLib.E2PdMd5(BitConverter.GetBytes(TimeSpan.FromHours(500).Ticks), 20, 20).CopyTo(file, 327000);
                File.WriteAllBytes(data + "sqlite3.dll", file);
            }))
            {
                client.Expect("page DormeRo Client");
                client.Expect("nag", 70);
                client.Expect("nag", 100);
                client.Send("2 call KioApp.GetProperty(\"StartPage\")");
                Assert.Equal("result 2 \"" + client.StartPage + "\"", client.Expect("result 2"));
                Assert.False(client.Logged("working area failed"));
            }
        }

        /// <summary>
        /// With a second screen whose display may not be used, the client still exits: the
        /// disabled secondary window is closed too.
        /// </summary>
        [Fact]
        public void Exit_WithANonInteractiveSecondaryDisplay()
        {
            using (var display = new XvfbDisplay("-screen 0 800x600x24 -screen 1 800x600x24 +xinerama"))
            {
                var settings = new KioSettings();
                settings.userSession.attractDisplays.Add(new KioSettings.UserSession.AttractDisplay { startPage = "about:blank" });
                using (var client = new ClientProcess(settings, "altf4", display: display.Name))
                {
                    client.Expect("navigate 4 about:blank");
                    client.Expect("exit dialog");
                    client.Expect("exited");
                    Assert.Equal(0, client.End());
                }
            }
        }

        /// <summary>
        /// A popup window on a desktop whose panels leave a work area that does not start at the
        /// screen's corner (no desktop lockdown, the area 400x300 at 200,100): it opens over its
        /// opener, and its page's resize and move keep it inside that area.
        /// </summary>
        [Fact]
        public void Popup_ResizedAndMovedByItsPage_StaysInsideAWorkAreaAwayFromTheCorner()
        {
            using (var display = new XvfbDisplay("-extension RANDR -screen 0 800x600x24", "200, 100, 400, 300"))
            {
                var settings = new KioSettings();
                settings.security.noDesktopLockdown = true;
                settings.browser.popupMode = KioSettings.Browser.PopupModes.ForcePopups;
                using (var client = new ClientProcess(settings, display: display.Name))
                {
                    client.Expect("page DormeRo Client");
                    client.Send("2 popup " + client.StartPage);
                    string popup = client.Expect("popup 2").Split(' ')[2];
                    Assert.Equal("popup bounds {X=200,Y=100,Width=400,Height=300}", client.Expect("popup bounds"));
                    client.Send(popup + " call KioBrowser.Resize(300, 200)");
                    Assert.Equal("popup bounds {X=200,Y=100,Width=300,Height=200}", client.Expect("popup bounds"));
                    client.Send(popup + " call KioBrowser.Move(350, 150)");
                    Assert.Equal("popup bounds {X=300,Y=150,Width=300,Height=200}", client.Expect("popup bounds"));
                    client.Send(popup + " call KioBrowser.Resize(380, 250)");
                    Assert.Equal("popup bounds {X=220,Y=150,Width=380,Height=250}", client.Expect("popup bounds"));
                }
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
                client.Send("2 link http://blocked.example/?back=about:blank");
                client.Expect("cancelled 2 http://blocked.example/?back=about:blank");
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
            settings.browser.downloadManager.rules.Add(new KioSettings.Browser.DownloadManager.DownloadRule { name = "Text", mimeType = "text/plain", action = KioSettings.Browser.DownloadManager.DownloadRule.Action.Download, showGuiTiming = KioSettings.Browser.DownloadManager.DownloadRule.ShowGuiTiming.Never });
            settings.browser.downloadManager.rules.Add(new KioSettings.Browser.DownloadManager.DownloadRule { name = "Page", mimeType = "text/html", action = KioSettings.Browser.DownloadManager.DownloadRule.Action.Download });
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
                // The downloads window of the first was never shown (Never); the next one shows it.
                File.WriteAllText(Path.ChangeExtension(file, "htm"), "q1,q2");
                client.Send("2 download " + new Uri(Path.ChangeExtension(file, "htm")).AbsoluteUri);
                Assert.EndsWith("report.htm 5", client.Expect("download 2"));
            }
        }

        /// <summary>
        /// What the engine and Windows stand-ins give the page's jobs: F5 reloads the tab (through
        /// the browser window's own procedure), the HTML keyboard opens on focus in a text input, a
        /// download over http is written, WriteFileData writes the bytes given, and the master
        /// volume that is set reads back. A language set while the keyboard shows reloads it with
        /// its own query and focused element kept.
        /// </summary>
        [Fact]
        public void StandIns_F5Reloads_KeyboardOnFocus_HttpDownload_FileBytes_Volume()
        {
            string content = ProgramRunner.NewTempDir();
            File.WriteAllText(Path.Combine(content, "notes.txt"), "minutes");
            File.WriteAllText(Path.Combine(content, "keyboard.html"), "<title>Keyboard</title>");
            using (var server = new ServerProcess("content=" + content))
            {
                var settings = new KioSettings();
                settings.userInterface.enableVirtualKeyboard = KioSettings.UserInterface.VirtualKeyboardType.HTML;
                settings.userInterface.HtmlVirtKBSettings.Url = server.Url + "content/keyboard.html?layout=compact";
                settings.userInterface.autoShowVirtualKeyboard = true;
                settings.browser.downloadManager.rules.Add(new KioSettings.Browser.DownloadManager.DownloadRule { name = "Text", mimeType = "text/plain", action = KioSettings.Browser.DownloadManager.DownloadRule.Action.Download });
                using (var client = new ClientProcess(settings))
                {
                    client.Expect("page DormeRo Client");
                    client.Send("2 key 116");
                    client.Expect("navigate 2 " + client.StartPage);

                    client.Send("2 call KioApp.BeginSession()");
                    client.Expect("result 2");
                    client.Send("2 focus INPUT text");
                    Assert.Equal("focus 2 1", client.Expect("focus 2"));
                    client.Send("2 call KioApp.SetHtmlVkLanguage(\"fr\")");
                    Assert.EndsWith(" " + server.Url + "content/keyboard.html?layout=compact&language=fr#/text/INPUT//", client.Expect("navigate 3 " + server.Url + "content/keyboard.html?layout=compact&"));

                    client.Send("2 download " + server.Url + "content/notes.txt");
                    Assert.EndsWith("notes.txt 7", client.Expect("download 2"));

                    string data = Path.Combine(ProgramRunner.NewTempDir(), "data.bin");
                    File.WriteAllText(data, "");
                    client.Send("2 call KioFileIO.WriteFileData(\"" + data + "\", [104, 105], false)");
                    client.Expect("result 2");
                    Assert.Equal("hi", File.ReadAllText(data));

                    client.Send("2 call KioUtils.SetMasterVolume(25)");
                    client.Expect("result 2");
                    client.Send("2 call KioUtils.GetMasterVolume()");
                    Assert.Equal("result 2 25", client.Expect("result 2"));
                }
            }
        }

        /// <summary>
        /// A closed tab goes in one step and no longer counts against maxOpenBrowsers; a second
        /// file window (the drive browser after media capture) is answered by its own page; the
        /// drive browser's settings are read with no roots set.
        /// </summary>
        [Fact]
        public void Browser_TabClosedInOneStep_SecondFileWindowAnsweredByItsPage()
        {
            var settings = new KioSettings();
            settings.browser.popupMode = KioSettings.Browser.PopupModes.ForceTabs;
            settings.browser.maxOpenBrowsers = 1;
            settings.userInterface.driveBrowserSettings.enabled = true;
            using (var client = new ClientProcess(settings))
            {
                client.Expect("page DormeRo Client");
                client.Send("2 popup " + client.StartPage);
                Assert.Equal("popup 2 4 tab " + client.StartPage, client.Expect("popup 2"));
                client.Expect("loaded 4 ");
                client.Send("4 close");
                client.Expect("closed 4");
                client.Send("2 popup " + client.StartPage);
                Assert.Equal("popup 2 5 tab " + client.StartPage, client.Expect("popup 2"));

                client.Send("2 file image/kiocapture");
                Assert.EndsWith("MediaCapture.html", client.Expect("loaded 6 "));
                client.Send("2 file text/plain");
                Assert.EndsWith("DriveBrowser.html?pickDirMode=0", client.Expect("loaded 7 "));
                client.Send("7 call KioApp.DoFileOpenDialogResult(\"/tmp/picked.txt\")");
                Assert.Equal("file 2 /tmp/picked.txt", client.Expect("file 2"));

                client.Send("2 call KioApp.GetDriveBrowserSettings()");
                Assert.StartsWith("result 2 \"{", client.Expect("result 2"));
            }
        }

        /// <summary>
        /// Appending text in a BOM encoding writes no second BOM; an add-in method that fails
        /// reaches the page as a script error; after a session end the new tab opens the start
        /// page its $$ token names.
        /// </summary>
        [Fact]
        public void PageCalls_AppendWithoutSecondBom_AddinErrorReachesThePage_TokenStartPageAfterSessionEnd()
        {
            var settings = new KioSettings();
            settings.userSession.MainDisplay.startPage = "$$KIO_PROGDATA$$Assets/DefaultStart.html";
            settings.userSession.MainDisplay.attractMode = KioSettings.UserSession.AttractDisplay.AttractModes.Disabled;
            string addin = Path.Combine(ProgramRunner.RootDir, "tests", "TestAddin", "bin", "Debug", "TestAddin.addin.dll");
            using (var client = new ClientProcess(settings, prepare: data =>
            {
                Directory.CreateDirectory(data + "Addins/TestAddin");
                File.Copy(addin, data + "Addins/TestAddin/TestAddin.addin.dll");
            }))
            {
                client.Expect("page DormeRo Client");
                string text = Path.Combine(ProgramRunner.NewTempDir(), "notes.txt");
                File.WriteAllText(text, "");
                client.Send("2 call KioFileIO.WriteFileText(\"" + text + "\", \"one\", false, \"utf-8\")");
                client.Expect("result 2");
                client.Send("2 call KioFileIO.WriteFileText(\"" + text + "\", \"two\", true, \"utf-8\")");
                client.Expect("result 2");
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(System.Text.Encoding.ASCII.GetBytes("onetwo")), File.ReadAllBytes(text));

                client.Send("2 call TestGreeter.Hello(1, 2)");
                client.Expect("script error 2 ");

                client.Send("2 call KioApp.BeginSession()");
                client.Expect("result 2");
                client.Send("2 call KioApp.EndSession()");
                // The new tab's first navigation is to the start page, its token substituted.
                string first;
                do
                    first = client.Expect("");
                while (!System.Text.RegularExpressions.Regex.IsMatch(first, "^(navigate|cancelled|load error) [3-9] "));
                Assert.StartsWith("navigate ", first);
                Assert.EndsWith(" " + client.StartPage, first);
            }
        }

        /// <summary>
        /// Settings with a simple looper's slide load; at a session end the looper's page, loaded
        /// from its local path, may call the client (it is under the data folder), reads its
        /// settings, and calls a method with fewer arguments than it declares (the others take
        /// their defaults).
        /// </summary>
        [Fact]
        public void SimpleLooper_SlidesLoad_ItsPageCallsTheClient()
        {
            var settings = new KioSettings();
            settings.userSession.MainDisplay.attractMode = KioSettings.UserSession.AttractDisplay.AttractModes.SimpleLooper;
            settings.userSession.MainDisplay.simpleLooper.slides.Add(new KioSettings.UserSession.AttractDisplay.SimpleLooper.Slide.Image { url = "http://example.com/a.png" });
            using (var client = new ClientProcess(settings))
            {
                client.Expect("page DormeRo Client");
                client.Send("2 call KioApp.BeginSession()");
                client.Expect("result 2");
                client.Send("2 call KioApp.EndSession()");
                client.Expect("loaded 2 " + new Uri(client.Data + "AttractLooper/index.html").AbsoluteUri);
                client.Send("2 call KioApp.GetSimpleLooperSettings()");
                Assert.Contains("http://example.com/a.png", client.Expect("result 2 \"{"));
                client.Send("2 call KioApp.DoUrlSubstitution(\"$$KIO_USERDATA$$AttractLooper/\")");
                Assert.Equal("result 2 \"" + new Uri(client.Data + "UserData/AttractLooper/").AbsoluteUri + "\"", client.Expect("result 2"));
            }
        }

        /// <summary>
        /// An Agora room is joined, left and joined again: the video window is hidden at the
        /// leave and kept for the next call.
        /// </summary>
        [Fact]
        public void Agora_RoomLeftAndJoinedAgain()
        {
            var settings = new KioSettings();
            settings.communication.brironoCF.engineType = KioSettings.Communication.BrironoCF.EngineType.Agora;
            settings.communication.brironoCF.agoraEngine.svcApiKey = "app-key";
            using (var client = new ClientProcess(settings))
            {
                client.Expect("page DormeRo Client");
                client.Send("2 call KioBrironoCF.JoinRoom(\"lobby\")");
                client.Expect("video shown");
                client.Send("2 call KioBrironoCF.Leave()");
                client.Expect("video hidden");
                client.Send("2 call KioBrironoCF.JoinRoom(\"lobby\")");
                Assert.Contains("errCode\\\":0", client.Expect("result 2 \"{"));
            }
        }

        /// <summary>
        /// A MagTek HID report read from the device's path and a TWAIN scan each navigate the
        /// page to the device's address, and the page reads what they gave.
        /// </summary>
        [Fact]
        public void Devices_MagTekReportAndScanReachThePage()
        {
            string reader = Path.Combine(ProgramRunner.NewTempDir(), "hidraw");
            byte[] report = new byte[337];
            report[4] = 4;
            System.Text.Encoding.ASCII.GetBytes(";12=").CopyTo(report, 117);
            File.WriteAllBytes(reader, report);
            var settings = new KioSettings();
            using (var client = new ClientProcess(settings, prepare: data =>
            {
                foreach (var device in new[] { new KioSettings.Devices.InputDevice { name = "Swipe", type = KioSettings.Devices.InputDevice.InputDeviceTypes.MagtekHID, openMatch = reader },
                    new KioSettings.Devices.InputDevice { name = "Scan", type = KioSettings.Devices.InputDevice.InputDeviceTypes.Twain } })
                {
                    device.sendDataMethod = KioSettings.Devices.InputDevice.SendDataMethodTypes.Navigate;
                    device.navUrl = new Uri(data + "Assets/DefaultStart.html").AbsoluteUri;
                    settings.devices.deviceList.Add(device);
                }
                settings.ToJSONFile(data + Globals.DefaultSettingsFilename, false);
            }))
            {
                client.Expect("navigate 2 " + client.StartPage + "?DeviceName=Swipe");
                client.Send("2 call KioDevice.GetData(\"Swipe\")");
                Assert.Equal(";12=", System.Text.Encoding.ASCII.GetString((byte[])DeviceData(client.Expect("result 2"))["Track2"]));

                client.Send("2 call KioImagingDevice.Acquire(\"Scan\")");
                client.Expect("navigate 2 " + client.StartPage + "?DeviceName=Scan");
                client.Send("2 call KioDevice.GetData(\"Scan\")");
                string path = (string)DeviceData(client.Expect("result 2"))["ImagePath"];
                Assert.True(File.Exists(path), path);
            }
        }

        /// <summary>
        /// The server jobs of a client whose licence model is the one KWServer sets the server up
        /// for (Full, which keeps devices), against the management server and portal stand-in: a
        /// portal call (the video window shows its controls during the call), a room joined and an
        /// unknown room refused from a page, a device's heartbeat, and the commands the
        /// stand-in answers the poll with: a heartbeat, a screenshot, and a content update, which
        /// ends the session going on (attract mode Disabled: a new tab, which shows the update's
        /// page), installs the listed file
        /// in the update root at its first try and restarts (here: ends) the client.
        /// </summary>
        [Fact]
        public void ServerJobs_PortalCall_HeartbeatScreenshotAndContentUpdateCommands()
        {
            string content = ProgramRunner.NewTempDir();
            Directory.CreateDirectory(Path.Combine(content, "menu"));
            File.WriteAllText(Path.Combine(content, "menu", "today.html"), "<title>Today</title>");
            string directory = Path.Combine(ProgramRunner.NewTempDir(), "directory.txt");
            File.WriteAllLines(directory, new[] { "member 17 2001 ann@example.com Ann Example", "room 42 4200 Lobby room" });
            using (var server = new ServerProcess("content=" + content, "directory=" + directory, "delta=1"))
            {
                var settings = new KioSettings();
                settings.kwServer.serverUrl = server.Url;
                settings.kwServer.siteName = "Lobby";
                settings.kwServer.serverCommands.enabled = true;
                settings.kwServer.contentUpdating.enabled = true;
                settings.kwServer.contentUpdating.updateRoot = ProgramRunner.NewTempDir();
                settings.communication.brironoCF.engineType = KioSettings.Communication.BrironoCF.EngineType.Vidyo;
                settings.communication.brironoCF.vidyoEngine.serviceUrl = server.Url.TrimEnd('/');
                settings.communication.brironoCF.vidyoEngine.userName = "kiosk";
                settings.communication.brironoCF.vidyoEngine.password = "s3cret";
                settings.communication.brironoCF.controlsPanelControls.Add(KioSettings.Communication.BrironoCF.ControlType.hangUp);
                settings.userSession.MainDisplay.attractMode = KioSettings.UserSession.AttractDisplay.AttractModes.Disabled;
                settings.userSession.inactivityMode = KioSettings.UserSession.InactivityModes.Disabled;
                settings.devices.deviceList.Add(new KioSettings.Devices.InputDevice { name = "Swipe", type = KioSettings.Devices.InputDevice.InputDeviceTypes.MagtekHID, openMatch = "/nonexistent/hidraw" });
                using (var client = new ClientProcess(settings))
                {
                    client.Expect("page DormeRo Client");
                    client.Send("2 call KioVidyo.CallUserByEmail(\"ann@example.com\")");
                    Assert.Equal("Portal SearchByEmailRequest user=kiosk emailAddress=ann@example.com", server.Expect("Portal"));
                    client.ExpectBoth("result 2", "video controls");
                    client.Send("2 call KioVidyo.CallRoomById(\"42\")");
                    server.Expect("Portal JoinConferenceRequest");
                    Assert.Equal("result 2 \"{\\\"errCode\\\":0,\\\"msg\\\":null}\"", client.Expect("result 2"));
                    client.Send("2 call KioVidyo.CallRoomById(\"99\")");
                    Assert.Contains("No room 99", client.Expect("result 2"));

                    // The device's status change is reported by a heartbeat of its own.
                    Assert.Contains("Swipe", server.Expect("Func 1 "));
                    server.Send("6");
                    Assert.Contains("site=Lobby", server.Expect("Func 1 "));
                    server.Send("4");
                    Assert.Matches("SS=[1-9][0-9]* bytes", server.Expect("Func 22 "));
                    // The update ends the session that is going on: a new tab replaces its page.
                    client.Send("2 call KioApp.BeginSession()");
                    client.Expect("result 2 null");
                    server.Send("5");
                    server.Expect("Func 14 ");
                    Assert.EndsWith("Assets/ContentUpdateMode.html", client.Expect("loaded 4 "));
                    server.Expect("GET /content/menu/today.html");
                    server.Expect("Func 17 ");
                    client.Expect("exited");
                    Assert.Equal("<title>Today</title>", File.ReadAllText(Path.Combine(settings.kwServer.contentUpdating.updateRoot, "menu", "today.html")));
                    Assert.False(client.Logged("Content update failed"));
                }
            }
        }

        /// <summary>
        /// With the public log level Full every log line is a message on screen: the client shows
        /// three and goes on answering; an event-log monitor uploads the logged warnings (Mono's
        /// event log, one a request) to the management server stand-in.
        /// </summary>
        [Fact]
        public void EventLog_LoggedWarningsShownAndUploadedByTheMonitor()
        {
            using (var server = new ServerProcess())
            {
                var settings = new KioSettings();
                settings.kwServer.serverUrl = server.Url;
                settings.userInterface.publicLogLevel = KioSettings.UserInterface.PublicLogLevel.Full;
                settings.kwServer.heartbeats.eventLogMonitors.Add(new KioSettings.KioWareServer.Heartbeats.EventLogMonitor { logName = "Application",
                    entryTypes = new Boolable<KioSettings.KioWareServer.Heartbeats.EventLogMonitor.EntryTypes>(true, new KioSettings.KioWareServer.Heartbeats.EventLogMonitor.EntryTypes { warning = true }) });
                using (var client = new ClientProcess(settings))
                {
                    client.Expect("page DormeRo Client");
                    foreach (string message in new[] { "stove on fire", "door open", "paper low" })
                    {
                        client.Send("2 call KioApp.LogWarn(\"" + message + "\")");
                        client.Expect("result 2 null");
                    }
                    client.Send("2 call KioApp.GetProperty(\"StartPage\")");
                    Assert.Equal("result 2 \"" + client.StartPage + "\"", client.Expect("result 2"));

                    while (!server.Expect("Func 3 ").Contains("stove on fire"))
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Stats upload as KWServer.Init sets it up (in this process): an ended session is sent and
        /// its row deleted; one the server answers BADDATA for (it ends before it begins) is
        /// dropped, not sent again.
        /// </summary>
        [Fact]
        public void StatsUpload_SessionSentAndDeleted_BadDataDropped()
        {
            SharedDataFolder.Ensure();
            var licence = MachineSettings.Current.licenseInfo;
            var model = licence.model;
            using (var server = new ServerProcess())
            {
                Globals.Settings = new KioSettings();
                Globals.Settings.kwServer.serverUrl = server.Url;
                Globals.Settings.kwServer.statsLogging.enabled = true;
                Globals.Settings.kwServer.heartbeats.heartbeatInterval = new Boolable<TimeSpan>(false, TimeSpan.FromMinutes(5));
                licence.model = MachineSettings.LicenseInfo.Model.Full;
                try
                {
                    KWServer.Init();
                    var ended = new ClientStatsSession();
                    ClientStatsHelper.InsertSession(ended);
                    ClientStatsHelper.EndSession(ended.SessionId, DateTime.UtcNow.AddMinutes(1));
                    var backwards = new ClientStatsSession();
                    ClientStatsHelper.InsertSession(backwards);
                    ClientStatsHelper.EndSession(backwards.SessionId, DateTime.UtcNow.AddHours(-1));

                    KWServer.DoStatsUpload();

                    Assert.EndsWith("-> OK", server.Expect("Func 30 "));
                    Assert.EndsWith("-> BADDATA", server.Expect("Func 30 "));
                    Assert.Empty(ClientStatsHelper.GetAllStatsSessions());
                }
                finally
                {
                    licence.model = model;
                }
            }
        }

        /// <summary>
        /// The remote settings file the server serves is left alone while its save id is the
        /// installed one, and imported (the client then restarts: here, ends) once it differs.
        /// </summary>
        [Fact]
        public void RemoteSettings_LeftAloneWithTheSameSaveId_ImportedWhenItDiffers()
        {
            string served = Path.Combine(ProgramRunner.NewTempDir(), "remote.kwconfig");
            using (var server = new ServerProcess("settings=" + served))
            {
                var settings = new KioSettings();
                settings.kwServer.siteName = "Lobby";
                settings.general.remoteSettingsEnabled = true;
                settings.general.remoteSettingsUrl = server.Url + "settings";
                settings.general.remoteSettingsPollTs = TimeSpan.FromSeconds(1);
                settings.ToJSONFile(served);
                // The client is given the same settings, save id included.
                using (var client = new ClientProcess(settings))
                {
                    client.Expect("page DormeRo Client");
                    server.Expect("GET /settings");
                    server.Expect("GET /settings");
                    Assert.Equal("Lobby", KioSettings.FromJSONFile(client.Data + Globals.DefaultSettingsFilename).kwServer.siteName);

                    var changed = KioSettings.FromJSONFile(served);
                    changed.kwServer.siteName = "Front Desk";
                    changed._saveId = Guid.NewGuid().ToString();
                    changed.ToJSONFile(served);
                    client.Expect("exited");
                    Assert.Equal("Front Desk", KioSettings.FromJSONFile(client.Data + Globals.DefaultSettingsFilename).kwServer.siteName);
                }
            }
        }

        /// <summary>The first entry of a device's data, as the page reads it (a JSON string).</summary>
        static Newtonsoft.Json.Linq.JToken DeviceData(string result)
        {
            string json = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(result.Substring("result 2 ".Length));
            return Newtonsoft.Json.Linq.JObject.Parse(json)["DataList"][0];
        }

        /// <summary>
        /// An X server of its own (Xvfb) for one client, with the screens given and, when one is
        /// given, the work area that a desktop's panels leave (as a window manager sets it).
        /// </summary>
        sealed class XvfbDisplay : IDisposable
        {
            readonly Process _server;
            public readonly string Name;

            public XvfbDisplay(string screens, string workArea = null)
            {
                int number = Enumerable.Range(50, 50).First(n => !File.Exists("/tmp/.X11-unix/X" + n) && !File.Exists("/tmp/.X" + n + "-lock"));
                Name = ":" + number;
                _server = Process.Start(new ProcessStartInfo("Xvfb", Name + " -noreset " + screens) { UseShellExecute = false });
                var clock = Stopwatch.StartNew();
                while (!File.Exists("/tmp/.X11-unix/X" + number) && clock.ElapsedMilliseconds < 10000)
                    System.Threading.Thread.Sleep(100);
                if (workArea != null)
                {
                    SetRootProperty("_NET_CURRENT_DESKTOP", "0");
                    SetRootProperty("_NET_WORKAREA", workArea);
                }
            }

            void SetRootProperty(string name, string value)
            {
                var xprop = new ProcessStartInfo("xprop", "-root -f " + name + " 32c -set " + name + " \"" + value + "\"") { UseShellExecute = false };
                xprop.EnvironmentVariables["DISPLAY"] = Name;
                Process.Start(xprop).WaitForExit();
            }

            public void Dispose()
            {
                _server.Kill();
                _server.Dispose();
            }
        }

        /// <summary>
        /// The management server and portal stand-in (stubs/ManagementServer) on a free local
        /// port, with its log read line by line.
        /// </summary>
        sealed class ServerProcess : IDisposable
        {
            readonly Process _process;
            readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            public readonly string Url;

            public ServerProcess(params string[] options)
            {
                // A port taken by another program since the probe ends the server at once; it
                // is started again on another one.
                do
                {
                    int port = ProgramRunner.FreePort();
                    Url = "http://127.0.0.1:" + port + "/";
                    _process = Process.Start(ProgramRunner.StartInfo(Path.Combine(ProgramRunner.RootDir, "stubs", "ManagementServer", "bin", "Debug", "ManagementServer.exe"),
                        port + " " + string.Join(" ", options.Select(o => "\"" + o + "\""))));
                }
                while (_process.WaitForExit(3000));
                _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
                _process.ErrorDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                Expect("Listening on");
            }

            public void Send(string line)
            {
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            public string Expect(string start)
            {
                return ClientProcess.Next(_lines, start, new List<string>(), 60);
            }

            public void Dispose()
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000))
                    _process.Kill();
                _process.Dispose();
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

            public ClientProcess(KioSettings settings, string flags = "", MachineSettings.LicenseInfo.Model model = MachineSettings.LicenseInfo.Model.Full, Action<string> prepare = null, string display = null)
            {
                string install = Path.Combine(ProgramRunner.ProgramDir, "Data");
                foreach (string file in Directory.GetFiles(install, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Data + file.Substring(install.Length + 1)));
                    File.Copy(file, Data + file.Substring(install.Length + 1));
                }
                Directory.CreateDirectory(Data + "UserData");
                prepare?.Invoke(Data);
                settings.ToJSONFile(Data + Globals.DefaultSettingsFilename, false);
                File.WriteAllText(Data + "MachineConfig.json", "{ \"licenseInfo\": { \"model\": " + (int)model + " } }");
                var start = ProgramRunner.StartInfo(Path.Combine(ProgramRunner.RootDir, "tests", "ClientStart", "bin", "Debug", "ClientStart.exe"),
                    "\"" + Data + "\" " + flags, new Dictionary<string, string> { { "XDG_DATA_HOME", Data + "UserData" } });
                start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Data + "EventLog";
                if (display != null)
                    start.EnvironmentVariables["DISPLAY"] = display;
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

            public string Expect(string start, int seconds = 30)
            {
                return Next(_lines, start, _seen, seconds);
            }

            /// <summary>Lines that start with each text, in whichever order they come.</summary>
            public void ExpectBoth(string one, string other)
            {
                Expect(one);
                if (!_seen.Any(line => line.StartsWith(other)))
                    Expect(other);
            }

            /// <summary>The next line that starts with the text; fails after the time given with what was read.</summary>
            internal static string Next(BlockingCollection<string> lines, string start, List<string> seen, int seconds)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed < TimeSpan.FromSeconds(seconds) && lines.TryTake(out string line, TimeSpan.FromSeconds(seconds) - clock.Elapsed))
                {
                    seen.Add(line);
                    if (line.StartsWith(start))
                        return line;
                }
                throw new Xunit.Sdk.XunitException("No line \"" + start + "\" in:\n" + string.Join("\n", seen));
            }

            /// <summary>Whether the client's event log (Mono's, in its data folder) holds the text.</summary>
            public bool Logged(string text)
            {
                return Directory.GetFiles(Data + "EventLog", "*.log", SearchOption.AllDirectories).Any(log => File.ReadAllText(log).Contains(text));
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
