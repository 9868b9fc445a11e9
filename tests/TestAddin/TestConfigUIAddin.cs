using System;
using BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI;

namespace DormeRo.Tests.Addin
{
    /// <summary>The config tool's part of the test add-in: it counts the settings loads it is asked for; its view is a line of text.</summary>
    public class TestConfigUIAddin : IConfigUIAddin
    {
        public static int Loads;

        public string Name { get { return "Test Config UI"; } }
        public string Description { get { return "Config tool add-in of the tests"; } }
        public Guid UniqueId { get { return new Guid("0d6c1f52-3b7a-4e39-8f0d-6a2e9b1c4d11"); } }
        public Version Version { get { return new Version(1, 0); } }
        public object Image { get { return null; } }
        public PresentionModes PresentationMode { get { return PresentionModes.PropertyPage; } }
        public object CreateView(IConfigUIHost host) { return Name + " in DormeRo " + host.HostRevision; }
        public void LoadSettings() { Loads++; }
        public void SaveSettings() { }
        public void ResetSettings() { }
    }
}
