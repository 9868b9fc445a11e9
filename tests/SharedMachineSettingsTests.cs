using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;
using BRIRONO.DormeRo.Client.Platform.Shared.LicenseServer;
using BRIRONO.DormeRo.Licensing;
using BRIRONO.Shared.UtilityLib;
using Xunit;

namespace DormeRo.Tests
{
    public class SharedMachineSettingsTests
    {
        public SharedMachineSettingsTests()
        {
            SharedDataFolder.Ensure();
        }

        [Fact]
        public void MachineSettings_SavedUnderItsLock_ReadBack_AndFillUrlTokens()
        {
            Globals.Settings = new KioSettings();
            var settings = MachineSettings.Current;
            Assert.True(File.Exists(Path.Combine(SharedDataFolder.Path, "MachineConfig.json")));
            settings.kioskName = "Lobby Kiosk";
            settings.unitName = "Unit-7";

            Task save;
            using (CrossProcessLock.EnterLock(typeof(MachineSettings).FullName))
            {
                save = Task.Run(() => settings.ToDisk());
                Assert.False(save.Wait(300), "ToDisk went on while another holder had the lock");
            }
            Assert.True(save.Wait(10000));

            Assert.Equal("Lobby Kiosk", MachineSettings.FromDisk().kioskName);
            Assert.Equal("http://kiosk.example/?k=Lobby Kiosk&u=Unit-7",
                Globals.UrlReplacement.DoUrlSubsitution("http://kiosk.example/?k=$$KIO_KIOSKNAME$$&u=$$KIO_UNITNAME$$"));
        }

        [Fact]
        public void Licence_MadeUpKeyIsRefusedOffline()
        {
            var licence = new MachineSettings.LicenseInfo { key = "ABCD-EFGH-IJKL-MNOP", company = "Example Co" };

            Assert.False(licence.IsValid);
            Assert.Equal("License Key is invalid.", licence.failReason);
        }

        [Fact]
        public void Licence_OnlineActivationAndLeaseRequestAreRefusedByTheServers()
        {
            using (var servers = new LicenceServers())
            {
                var licence = MachineSettings.Current.licenseInfo;
                licence.licUrl = servers.Url + "Licensing/license.aspx";
                licence.transactionNum = "T-1001";
                licence.authorizationCode = "A-2002";

                Assert.False(licence.GetElectronicLicense(out string message));
                Assert.Equal("", licence.key);
                Assert.False(licence.IsValid);

                // The lease request names the machine by its SID (the WinNT directory provider).
                licence.KWLSUrl = servers.Url;
                var refusal = Assert.Throws<ResultCodeException>(() => LicenseServerHelper.RequestLease());
                Assert.Equal(RESULTCODES.UNAUTHORIZED, refusal.ResultCode);
            }
        }

        [Fact]
        public void StatsAndAppLogStore_InsertQueryDelete()
        {
            ClientStatsHelper.StatsEnabled = true;
            Assert.True(ClientStatsHelper.Init());

            var session = new ClientStatsSession();
            Assert.NotNull(ClientStatsHelper.InsertSession(session));
            Assert.Null(ClientStatsHelper.GetFirstStatsSession());
            Assert.True(ClientStatsHelper.EndSession(session.SessionId, DateTime.UtcNow));

            var ended = ClientStatsHelper.GetFirstStatsSession();
            Assert.Equal(session.SessionId, ended.SessionId);
            Assert.True(File.Exists(Globals.DefaultStatsDBPath));

            Assert.True(ClientStatsHelper.DeleteSession(ended));
            Assert.Empty(ClientStatsHelper.GetAllStatsSessions());

            ClientStatsHelper.AppLogEnabled = true;
            var entry = new AppLogEntry { GroupName = "kiosk", Message = "door opened" };
            Assert.True(ClientStatsHelper.InsertAppLogEntry(entry, new AppLogData { Name = "door", Value = "front" }));
            var stored = ClientStatsHelper.GetFirstAppLogEntry();
            Assert.Equal("door opened", stored.Message);
            Assert.Equal("front", Assert.Single(ClientStatsHelper.GetAllDataForAppLog(stored)).Value);
            Assert.True(ClientStatsHelper.DeleteAppLogEntry(stored));
            Assert.Null(ClientStatsHelper.GetFirstAppLogEntry());
        }

        /// <summary>The licensing service and licence server stand-ins, on a free local port.</summary>
        internal sealed class LicenceServers : IDisposable
        {
            readonly Process _process;
            public readonly string Url;

            public LicenceServers()
            {
                int port = ProgramRunner.FreePort();

                string exe = Path.Combine(ProgramRunner.RootDir, "stubs", "LicenceServers", "bin", "Debug", "LicenceServers.exe");
                _process = Process.Start(ProgramRunner.StartInfo(exe, port.ToString()));
                string line = _process.StandardOutput.ReadLine();
                Assert.StartsWith("Listening on", line);
                Url = "http://127.0.0.1:" + port + "/";
            }

            public void Dispose()
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000))
                    _process.Kill();
                _process.Dispose();
            }
        }
    }
}
