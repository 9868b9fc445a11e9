using System.IO;
using System.Windows;
using BRIRONO.DormeRo.Client.Platform.Shared;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// The tool's own settings, kept as JSON beside the machine settings file.
    /// </summary>
    internal class ConfigToolSettings : PropertyNotifyBase
    {
        private static readonly string FilePath = Globals.DefaultDataDirectory + "ConfigToolSettings.json";

        /// <summary>
        /// Read once per process; a missing file gives the defaults.
        /// </summary>
        public static readonly ConfigToolSettings Default = FromDisk();

        private ConfigToolRenderOptions _renderOptions = ConfigToolRenderOptions.Default;
        private WindowStartupLocation _windowStartupLocation = WindowStartupLocation.CenterScreen;
        private bool _disableDefaultLayout;
        private bool _disableAutoSave;
        private string _lastExportPath;
        private KioSettings.PackageOptions _lastExportOptions;

        public ConfigToolRenderOptions RenderOptions { get { return _renderOptions; } set { _renderOptions = value; OnPropertyChanged(); } }
        public WindowStartupLocation WindowStartupLocation { get { return _windowStartupLocation; } set { _windowStartupLocation = value; OnPropertyChanged(); } }
        public bool DisableDefaultLayout { get { return _disableDefaultLayout; } set { _disableDefaultLayout = value; OnPropertyChanged(); } }
        public bool DisableAutoSave { get { return _disableAutoSave; } set { _disableAutoSave = value; OnPropertyChanged(); } }
        public string LastExportPath { get { return _lastExportPath; } set { _lastExportPath = value; OnPropertyChanged(); } }
        public KioSettings.PackageOptions LastExportOptions { get { return _lastExportOptions; } set { _lastExportOptions = value; OnPropertyChanged(); } }

        public void ToDisk()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            Dirty = false;
        }

        private static ConfigToolSettings FromDisk()
        {
            var settings = File.Exists(FilePath) ? JsonConvert.DeserializeObject<ConfigToolSettings>(File.ReadAllText(FilePath)) : new ConfigToolSettings();
            settings.Dirty = false;
            return settings;
        }
    }
}
