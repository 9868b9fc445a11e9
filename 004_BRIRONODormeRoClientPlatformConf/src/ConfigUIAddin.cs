using System;
using System.Reflection;
using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// A loaded add-in as the tool lists it: the add-in's own instance, the host callbacks it is
    /// given and the assembly it came from.
    /// </summary>
    internal class ConfigUIAddin : IConfigUIAddin
    {
        public ConfigUIAddin(IConfigUIAddin addin, IHostUICallbacks hostCallbacks, Assembly assembly)
        {
            Addin = addin;
            HostCallbacks = hostCallbacks;
            Assembly = assembly;
        }

        public IConfigUIAddin Addin { get; private set; }
        public IHostUICallbacks HostCallbacks { get; private set; }
        public Assembly Assembly { get; private set; }

        public string Name { get { return Addin.Name; } }
        public string Description { get { return Addin.Description; } }
        public Guid UniqueId { get { return Addin.UniqueId; } }
        public Version Version { get { return Addin.Version; } }
        public object Image { get { return Addin.Image; } }
        public PresentionModes PresentationMode { get { return Addin.PresentationMode; } }

        public object CreateView(IConfigUIHost host)
        {
            return Addin.CreateView(host);
        }

        public void LoadSettings()
        {
            Addin.LoadSettings();
        }

        public void SaveSettings()
        {
            Addin.SaveSettings();
        }

        public void ResetSettings()
        {
            Addin.ResetSettings();
        }
    }
}
