using System;
using BRIRONO.DormeRo.Client.Platform.Addins;
using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;
using BRIRONO.DormeRo.Client.Platform.Addins.Configuration;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// What the tool hands a config UI add-in when it asks for its view: the versions, the user data
    /// folder, the event log, the add-in's own settings file (beside its assembly, as the client
    /// keeps it) and the tool's UI callbacks.
    /// </summary>
    internal class CTConfigUIHost : IConfigUIHost, IEventLog, ISettingsManager
    {
        private readonly string settingsFilePath;

        public CTConfigUIHost(IHostUICallbacks hostUICallbacks, string settingsFilePath)
        {
            HostUICallbacks = hostUICallbacks;
            this.settingsFilePath = settingsFilePath;
        }

        public Version HostVersion { get { return typeof(CTConfigUIHost).Assembly.GetName().Version; } }
        public int HostRevision { get { return SVNINFO.RevisionNumber; } }
        public string UserDataDirectory { get { return Globals.DefaultUserDataDirectory; } }
        public IEventLog EventLog { get { return this; } }
        public ISettingsManager SettingsManager { get { return this; } }
        public IHostUICallbacks HostUICallbacks { get; private set; }

        public void LogInfo(string msg) { Log.Info(msg); }
        public void LogWarn(string msg) { Log.Warn(msg); }
        public void LogError(string msg) { Log.Err(msg); }

        public SettingsCollectionFile OpenSettings()
        {
            return SettingsCollectionFile.LoadFromDisk(settingsFilePath);
        }
    }
}
