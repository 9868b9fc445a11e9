using System;
using System.Reflection;
using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// A loaded add-in as the tool lists it: the add-in's own instance, the host callbacks it is
    /// given and the assembly it came from, and the view it makes for the add-in page.
    /// </summary>
    internal class ConfigUIAddin : IConfigUIAddin
    {
        private readonly IConfigUIAddin addin;
        private readonly IHostUICallbacks hostCallbacks;

        public ConfigUIAddin(IConfigUIAddin addin, IHostUICallbacks hostCallbacks, Assembly assembly)
        {
            this.addin = addin;
            this.hostCallbacks = hostCallbacks;
            Assembly = assembly;
        }

        public Assembly Assembly { get; private set; }

        public string Name { get { return addin.Name; } }
        public string Description { get { return addin.Description; } }
        public Guid UniqueId { get { return addin.UniqueId; } }
        public Version Version { get { return addin.Version; } }
        public object Image { get { return addin.Image; } }
        public PresentionModes PresentationMode { get { return addin.PresentationMode; } }

        public object CreateView(IConfigUIHost host)
        {
            return addin.CreateView(host);
        }

        private object view;

        /// <summary>
        /// The add-in's view for the add-in page, created on first use with the tool as its host;
        /// its settings file is the one the client gives it, beside its assembly.
        /// </summary>
        public object View
        {
            get { return view ?? (view = CreateView(new CTConfigUIHost(hostCallbacks, Assembly.Location + ".kwaddinconf"))); }
        }

        public void LoadSettings()
        {
            addin.LoadSettings();
        }

        public void SaveSettings()
        {
            addin.SaveSettings();
        }

        public void ResetSettings()
        {
            addin.ResetSettings();
        }
    }
}
