using System;
using BRIRONO.DormeRo.Client.Platform.Addins;

namespace DormeRo.Tests.Addin
{
    public class TestAddin : IDormeRoAddin
    {
        public string Name { get { return "TestAddin"; } }

        public Guid UniqueId { get { return new Guid("5b3f0f9e-6f1c-4f0e-9a44-2d8d3c1a7e01"); } }

        public Version Version { get { return new Version(1, 0); } }

        public void Load(IDormeRoHost host)
        {
            host.ScriptManager.RegisterJavaScriptInterface(new Greeter(), "TestGreeter");
        }

        public void UnLoad()
        {
        }
    }

    public class Greeter
    {
        public string Hello(string name) { return "Hello " + name + " from " + AppDomain.CurrentDomain.FriendlyName; }
    }
}
