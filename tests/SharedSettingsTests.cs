using System;
using System.IO;
using System.Threading;
using BRIRONO.DormeRo.Client.Platform.Shared;
using Newtonsoft.Json;
using Xunit;

namespace DormeRo.Tests
{
    public class SharedSettingsTests
    {
        public SharedSettingsTests()
        {
            SharedDataFolder.Ensure();
        }

        [Fact]
        public void SettingsFile_RoundTripsValues_AndKeepsEncryptedFieldsUnreadable()
        {
            string path = Path.Combine(ProgramRunner.NewTempDir(), "settings.kwconfig");
            var settings = new KioSettings();
            settings.kwServer.serverUrl = "http://127.0.0.1:8080/kws";
            settings.communication.brironoCF.vidyoEngine.password = "s3cret-pass";

            settings.ToJSONFile(path);
            var loaded = KioSettings.FromJSONFile(path);

            Assert.DoesNotContain("s3cret-pass", File.ReadAllText(path));
            Assert.Equal("http://127.0.0.1:8080/kws", loaded.kwServer.serverUrl);
            Assert.Equal("s3cret-pass", loaded.communication.brironoCF.vidyoEngine.password);
            Assert.Equal(settings._saveId, loaded._saveId);
        }

        [Fact]
        public void SettingsFile_DamagedEncryptedFieldLoadsEmpty_DamagedJsonThrows()
        {
            string path = Path.Combine(ProgramRunner.NewTempDir(), "settings.kwconfig");
            var settings = new KioSettings();
            settings.communication.brironoCF.vidyoEngine.password = "s3cret-pass";
            settings.ToJSONFile(path);

            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            var vidyo = json["communication"]["brironoCF"]["vidyoEngine"];
            string encrypted = (string)vidyo["password"];
            byte[] bytes = Convert.FromBase64String(encrypted);
            bytes[bytes.Length / 2] ^= 0x5a;
            vidyo["password"] = Convert.ToBase64String(bytes);
            File.WriteAllText(path, json.ToString());
            Assert.Null(KioSettings.FromJSONFile(path).communication.brironoCF.vidyoEngine.password);

            File.WriteAllText(path, "{ \"_saveId\": \"x\", ");
            Assert.ThrowsAny<JsonException>(() => KioSettings.FromJSONFile(path));
        }

        [Fact]
        public void SettingsPackage_IsValidated_AndANonPackageIsRefused()
        {
            string dir = ProgramRunner.NewTempDir();
            string package = Path.Combine(dir, "export.kwpkg");
            new KioSettings().ExportPackage(package, KioSettings.PackageOptions.Default);
            Assert.True(KioSettings.ValidatePackage(package));

            string notPackage = Path.Combine(dir, "plain.txt");
            File.WriteAllText(notPackage, new string('x', 2000));
            Assert.False(KioSettings.ValidatePackage(notPackage));
            Assert.ThrowsAny<Exception>(() => KioSettings.ImportPackage(notPackage));
        }

        [Fact]
        public void SettingsPackage_CarriesAssets_ReplaceClearsDataFolders_MergeKeepsWhatThePackageLacks()
        {
            string dir = ProgramRunner.NewTempDir();
            string settingsPath = Globals.DefaultSettingsPath;
            Globals.DefaultSettingsPath = Path.Combine(dir, "installed", "settings.kwconfig");
            try
            {
                ImportsOfAPackageWithAssets(dir);
            }
            finally
            {
                Globals.DefaultSettingsPath = settingsPath;
            }
        }

        static void ImportsOfAPackageWithAssets(string dir)
        {
            string logo = Path.Combine(Globals.DefaultAssetsDirectory, "img", "logo.png");
            Directory.CreateDirectory(Path.GetDirectoryName(logo));
            File.WriteAllText(logo, "logo bytes");
            var packaged = new KioSettings();
            packaged.kwServer.siteName = "Lobby";
            string replacePackage = Path.Combine(dir, "replace.kwpkg");
            string mergePackage = Path.Combine(dir, "merge.kwpkg");
            packaged.ExportPackage(replacePackage, KioSettings.PackageOptions.IncludeAssets);
            packaged.ExportPackage(mergePackage, KioSettings.PackageOptions.MergePackage);

            KioSettings.GetPackageDetails(replacePackage, out int assetCount, out long assetSize);
            Assert.Equal(1, assetCount);
            Assert.Equal(new FileInfo(logo).Length, assetSize);

            // What is installed before: another server URL, and an asset the package lacks.
            var present = new KioSettings();
            present.kwServer.serverUrl = "http://127.0.0.1:8080/kws";
            present.ToJSONFile(Globals.DefaultSettingsPath);
            string stray = Path.Combine(Globals.DefaultAssetsDirectory, "stray.txt");
            File.WriteAllText(stray, "left over");
            File.Delete(logo);

            KioSettings.ImportPackage(mergePackage);
            var merged = KioSettings.FromJSONFile(Globals.DefaultSettingsPath);
            Assert.Equal("Lobby", merged.kwServer.siteName);
            Assert.Equal("http://127.0.0.1:8080/kws", merged.kwServer.serverUrl);
            Assert.True(File.Exists(stray));

            KioSettings.ImportPackage(replacePackage);
            Assert.Null(KioSettings.FromJSONFile(Globals.DefaultSettingsPath).kwServer.serverUrl);
            Assert.False(File.Exists(stray));
            Assert.Equal("logo bytes", File.ReadAllText(logo));
        }

        /// <summary>
        /// The config tool polls the package status until Finished: an export, and the import of
        /// a package without assets (its own default), must reach it; a failed export or import
        /// reaches it too, with its exception, and leaves the process running.
        /// </summary>
        [Fact]
        public void SettingsPackage_ExportAndImportWithoutAssets_Finish_AlsoWhenTheyFail()
        {
            string dir = ProgramRunner.NewTempDir();
            string package = Path.Combine(dir, "export.kwpkg");
            string settingsPath = Globals.DefaultSettingsPath;
            Globals.DefaultSettingsPath = Path.Combine(dir, "installed", "settings.kwconfig");
            try
            {
                var exported = new KioSettingsPackageStatus();
                new KioSettings().ExportPackageAsync(package, exported, KioSettings.PackageOptions.Default);
                Assert.True(SpinWait.SpinUntil(() => exported.Finished, 10000));

                var imported = new KioSettingsPackageStatus();
                KioSettings.ImportPackageAsync(package, imported);
                Assert.True(SpinWait.SpinUntil(() => imported.Finished, 10000));

                // A file stands where the export's folder would go, and is no package.
                string file = Path.Combine(dir, "notes.txt");
                File.WriteAllText(file, "minutes");
                var exportFailed = new KioSettingsPackageStatus();
                new KioSettings().ExportPackageAsync(Path.Combine(file, "export.kwpkg"), exportFailed, KioSettings.PackageOptions.Default);
                Assert.True(SpinWait.SpinUntil(() => exportFailed.Finished, 10000));
                Assert.NotNull(exportFailed.Exception);
                var importFailed = new KioSettingsPackageStatus();
                KioSettings.ImportPackageAsync(file, importFailed);
                Assert.True(SpinWait.SpinUntil(() => importFailed.Finished, 10000));
                Assert.NotNull(importFailed.Exception);
            }
            finally
            {
                Globals.DefaultSettingsPath = settingsPath;
            }
        }

        /// <summary>Loaded settings are clean; an edit or a new list entry anywhere below the root makes them dirty.</summary>
        [Fact]
        public void Settings_CleanWhenLoaded_DirtyAfterAnEditBelowTheRoot()
        {
            string path = Path.Combine(ProgramRunner.NewTempDir(), "settings.kwconfig");
            new KioSettings().ToJSONFile(path);

            var edited = KioSettings.FromJSONFile(path);
            Assert.False(edited.Dirty);
            edited.kwServer.contentUpdating.updateRoot = "/srv/content";
            Assert.True(edited.Dirty);

            var listed = KioSettings.FromJSONFile(path);
            listed.security.browsingACL.domainList.Add(new KioUrlACLBase<KioBrowsingACLBase.AclActions>.DomainEntry { domain = "kiosk.example" });
            Assert.True(listed.Dirty);
            listed.Dirty = false;
            Assert.False(listed.Dirty);
        }
    }
}
