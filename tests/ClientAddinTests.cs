using System;
using System.IO;
using System.Linq;
using BRIRONO.DormeRo.Client.Platform.Addins;
using BRIRONO.DormeRo.Client.Platform.Client;
using Xunit;
using Globals = BRIRONO.DormeRo.Client.Platform.Shared.Globals;

namespace DormeRo.Tests
{
    public class ClientAddinTests
    {
        /// <summary>
        /// The client's add-in domains take the program folder as their base, as the client's own
        /// domain has; here that is the test folder, which holds DormeRo Client.exe too.
        /// </summary>
        [Fact]
        public void AnAddinInTheAddinFolderIsLoadedInItsOwnDomainAndItsJavaScriptInterfaceIsRegistered()
        {
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ClientAddinTests).Assembly.Location) };
            AppDomain client = AppDomain.CreateDomain("client", null, setup);
            try
            {
                var scenario = (AddinScenario)client.CreateInstanceAndUnwrap(typeof(AddinScenario).Assembly.FullName, typeof(AddinScenario).FullName);
                string[] handlers = scenario.InstallAndLoad(Path.Combine(ProgramRunner.RootDir, "tests", "TestAddin", "bin", "Debug", "TestAddin.addin.dll"));

                Assert.Contains("TestGreeter", handlers);
                Assert.False(scenario.AddinAssemblyIsInClientDomain());
            }
            finally
            {
                AppDomain.Unload(client);
            }
        }

        class AddinScenario : MarshalByRefObject
        {
            public string[] InstallAndLoad(string addinDll)
            {
                SharedDataFolder.Ensure();
                string dir = Path.Combine(Globals.DefaultAddinDirectory, "TestAddin");
                Directory.CreateDirectory(dir);
                File.Copy(addinDll, Path.Combine(dir, "TestAddin.addin.dll"), true);

                AddinManager.Init();
                AddinManager.Load();
                return KioJavaScript.Handlers.Select(h => h.Name).ToArray();
            }

            public bool AddinAssemblyIsInClientDomain()
            {
                return AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "TestAddin.addin");
            }
        }
    }
}
