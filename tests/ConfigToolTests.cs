using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using BRIRONO.DormeRo.Client.Platform.ConfigTool;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Scheduling;
using BRIRONO.Shared.UtilityLib.Scheduling;
using Xunit;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo;
using Schedule = BRIRONO.DormeRo.Client.Platform.Shared.Scheduling.Schedule;

namespace DormeRo.Tests
{
    /// <summary>
    /// The config tool's parts that run without WPF. Its command line is processed as Program does
    /// it after building the application, in a domain of its own (the machine settings are read
    /// once per domain, from that domain's temporary data folder).
    /// </summary>
    public class ConfigToolTests
    {
        static readonly ConfigToolScenario Tool;

        /// <summary>
        /// Runs before the tool's assembly is loaded here, as a new domain starts with the
        /// assemblies already loaded in this one (see ConfigToolScenario.LoadMachineSettings).
        /// </summary>
        static ConfigToolTests()
        {
            SharedDataFolder.Ensure();
            ConfigToolScenario.LoadMachineSettings();
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ConfigToolTests).Assembly.Location) };
            AppDomain domain = AppDomain.CreateDomain("config tool", null, setup);
            Tool = (ConfigToolScenario)domain.CreateInstanceAndUnwrap(typeof(ConfigToolScenario).Assembly.FullName, typeof(ConfigToolScenario).FullName);
        }

        [Fact]
        public void CommandLine_LicensingSwitchesAreSavedToMachineSettings_AndTheRefusedLicenceSetsExitBit1()
        {
            using (var servers = new SharedMachineSettingsTests.LicenceServers())
            {
                Assert.Equal(0, Tool.Run("/licensetype=LicenseServer", "/licensetransaction=T-1001", "/licenseauthorization=A-2002",
                    "/licensemodel=basic", "/licenseexpiration=2027-06-30", "/kioskname=Front Desk", "/unitname=Unit-9"));
                Assert.Equal(new[] { "LicenseServer", "T-1001", "A-2002", "Basic", "2027-06-30", "Front Desk", "Unit-9" }, Tool.MachineSettingsValues());
                Assert.Equal("LicenseServer T-1001 Front Desk", Tool.SavedMachineSettings());

                Tool.SetLicensingServiceUrl(servers.Url + "Licensing/license.aspx");
                Assert.Equal(1, Tool.Run("/getlicense"));
            }
        }

        [Fact]
        public void CommandLine_SilentImportInstallsASettingsFile_APackage_AndAPackageFromAUrl_AndReportsAFailedImport()
        {
            string dir = ProgramRunner.NewTempDir();
            string file = Path.Combine(dir, "lobby.kwconfig");
            Settings("From File").ToJSONFile(file);
            string package = Path.Combine(dir, "lobby.kwpkg");
            Settings("From Package").ExportPackage(package);
            string served = Path.Combine(dir, "served.kwpkg");
            Settings("From Server").ExportPackage(served);
            string notSettings = Path.Combine(dir, "notes.txt");
            File.WriteAllText(notSettings, new string('x', 2000));

            Assert.Equal(0, Tool.Run("/import=" + file));
            Assert.Null(Tool.InstalledSiteName());

            Assert.Equal(0, Tool.Run("/silent", "/import=" + file));
            Assert.Equal("From File", Tool.InstalledSiteName());

            Assert.Equal(0, Tool.Run("-silent", "-import=" + package));
            Assert.Equal("From Package", Tool.InstalledSiteName());

            using (var listener = ServeOnce(File.ReadAllBytes(served), out string url))
                Assert.Equal(0, Tool.Run("/silent", "/import=" + url + "settings.kwpkg"));
            Assert.Equal("From Server", Tool.InstalledSiteName());

            Assert.Equal(2, Tool.Run("/silent", "/import=" + notSettings));
            Assert.Equal("From Server", Tool.InstalledSiteName());
        }

        [Fact]
        public void CommandLineArgs_AnyPrefixAndCase_UnparsableValuesReadAsAbsent()
        {
            var args = new CommandLineArgs(new[] { "DormeRo Config.exe", "--WaitPid=42", "-SILENT", "/import=http://kiosk.example/a.kwpkg?v=2",
                "/licensemodel=Full", "/licensetype=Gold", "/licenseexpiration=someday", "/licenseserverclientcertloc=localmachine", "/configname=" });

            Assert.Equal(42, args.WaitPID);
            Assert.True(args.Silent);
            Assert.Equal("http://kiosk.example/a.kwpkg?v=2", args.ImportPath);
            Assert.Equal(Model.Full, args.LicenseModel);
            Assert.Null(args.LicenseType);
            Assert.Null(args.LicenseExpiration);
            Assert.Equal(StoreLocation.LocalMachine, args.LicenseServerClientCertLoc);
            Assert.Equal("", args.ConfigName);
            Assert.False(args.GetLicense);
            Assert.Null(new CommandLineArgs(new[] { "/licensemodel=2" }).LicenseModel);
        }

        [Fact]
        public void AddinManager_LoadsTheConfigToolAddinsOfTheAddinFolder_AndAsksThemToLoadTheirSettings_AndForTheirViewWithTheToolAsHost()
        {
            string dir = Path.Combine(Globals.DefaultAddinDirectory, "TestAddin");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(ProgramRunner.RootDir, "tests", "TestAddin", "bin", "Debug", "TestAddin.addin.dll"), Path.Combine(dir, "TestAddin.addin.dll"), true);
            File.WriteAllText(Path.Combine(Globals.DefaultAddinDirectory, "Loose.addin.dll"), "not looked at");

            var manager = new AddinManager(null);
            try
            {
                manager.Load();
                manager.RaiseLoadSettings();
            }
            finally
            {
                // The add-in folder goes into settings packages, which other tests count.
                Directory.Delete(Globals.DefaultAddinDirectory, true);
            }

            var addin = (ConfigUIAddin)Assert.Single(manager.LoadedAddins);
            Assert.Equal("Test Config UI", addin.Name);
            Assert.Equal(1, addin.Assembly.GetType("DormeRo.Tests.Addin.TestConfigUIAddin").GetField("Loads").GetValue(null));
            Assert.Equal("Test Config UI in DormeRo 1595", addin.View);
        }

        [Fact]
        public void Views_BindOnlyPathsThatResolve_AndEveryCommandOfTheViewModelIsBound()
        {
            Assert.Empty(ConfigToolViewsCheck.Problems(Path.Combine(ProgramRunner.RootDir, "004_BRIRONODormeRoClientPlatformConf", "src"),
                ProgramRunner.ProgramDir, Path.Combine(ProgramRunner.FrameworkRootDir, ".NETFramework", "v4.8")));
        }

        [Fact]
        public void Scheduler_EndsAfterOccurrencesEndsAtTheLastRunsStart_NoEndClearsIt()
        {
            var schedule = new Schedule { Mode = ScheduleModes.Daily, StartTime = TimeSpan.FromHours(8), ActiveStartDate = new DateTime(2027, 1, 4) };
            var scheduler = new SchedulerViewModel { Schedule = schedule };
            Assert.True(scheduler.IsNoEndDate);

            scheduler.EndOccurrenceCount = 3;
            scheduler.IsEndsAfterOccurrences = true;
            Assert.Equal(new DateTime(2027, 1, 6, 8, 0, 0), schedule.ActiveEndDate);

            scheduler.IsNoEndDate = true;
            Assert.Equal(DateTime.MaxValue, schedule.ActiveEndDate);
            Assert.False(scheduler.IsEndsAfterOccurrences);
        }

        static KioSettings Settings(string siteName)
        {
            var settings = new KioSettings();
            settings.kwServer.siteName = siteName;
            return settings;
        }

        static HttpListener ServeOnce(byte[] body, out string url)
        {
            url = "http://127.0.0.1:" + ProgramRunner.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            listener.BeginGetContext(ar =>
            {
                var context = listener.EndGetContext(ar);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            return listener;
        }
    }

    /// <summary>The config tool's command-line processing, in the domain this is created in.</summary>
    class ConfigToolScenario : MarshalByRefObject
    {
        /// <summary>
        /// Done before the tool's assembly is loaded in a domain: the settings serializer looks
        /// through the assemblies loaded when it is first built, and Mono cannot list the types of a
        /// WPF one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadMachineSettings()
        {
            Assert.NotNull(MachineSettings.Current);
        }

        public ConfigToolScenario()
        {
            SharedDataFolder.Ensure();
            LoadMachineSettings();
        }

        /// <summary>Program.SetupCommandLineArgs with the given command line; returns the exit code.</summary>
        public int Run(params string[] args)
        {
            LoadMachineSettings();
            return RunTool(args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunTool(string[] args)
        {
            typeof(CommandLineArgs).GetField("currentProcess", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new CommandLineArgs(args));
            return (int)typeof(Program).GetMethod("SetupCommandLineArgs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        public void SetLicensingServiceUrl(string url)
        {
            MachineSettings.Current.licenseInfo.licUrl = url;
        }

        public string[] MachineSettingsValues()
        {
            var machine = MachineSettings.Current;
            var licence = machine.licenseInfo;
            return new[] { licence.licenseType.ToString(), licence.transactionNum, licence.authorizationCode, licence.model.ToString(),
                licence.ElectronicLicensingExpireDate?.ToString("yyyy-MM-dd"), machine.kioskName, machine.unitName };
        }

        public string SavedMachineSettings()
        {
            var saved = MachineSettings.FromDisk();
            return saved.licenseInfo.licenseType + " " + saved.licenseInfo.transactionNum + " " + saved.kioskName;
        }

        public string InstalledSiteName()
        {
            return File.Exists(Globals.DefaultSettingsPath) ? KioSettings.FromJSONFile(Globals.DefaultSettingsPath).kwServer.siteName : null;
        }
    }
}
