using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.MachineSettings.LicenseInfo;

namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    /// <summary>
    /// The tool's command line: /name=value switches (a leading /, - or -- and any case), e.g.
    /// /silent /import="C:\settings.kwpkg" /waitpid=1234 /licensetype=LicenseServer /getlicense.
    /// A switch that is absent, or whose value does not parse, reads as null (false for flags).
    /// </summary>
    internal class CommandLineArgs
    {
        private static CommandLineArgs currentProcess;

        /// <summary>
        /// The command line this process was started with.
        /// </summary>
        public static CommandLineArgs CurrentProcess
        {
            get { return currentProcess ?? (currentProcess = new CommandLineArgs(Environment.GetCommandLineArgs())); }
        }

        private readonly Dictionary<string, string> values;

        public CommandLineArgs(IList<string> args)
        {
            values = Utils.ParseCommandLineArgs(args, true);
        }

        public int? WaitPID { get { int v; return int.TryParse(Value("waitpid"), out v) ? v : (int?)null; } }
        public bool Silent { get { return values.ContainsKey("silent"); } }
        public string ImportPath { get { return Value("import"); } }
        public string ConfigName { get { return Value("configname"); } }
        public KWLicenseTypes? LicenseType { get { return EnumValue<KWLicenseTypes>("licensetype"); } }
        public string LicenseTransaction { get { return Value("licensetransaction"); } }
        public string LicenseAuthorization { get { return Value("licenseauthorization"); } }
        public Model? LicenseModel { get { return EnumValue<Model>("licensemodel"); } }
        public DateTime? LicenseExpiration { get { DateTime v; return DateTime.TryParse(Value("licenseexpiration"), CultureInfo.InvariantCulture, DateTimeStyles.None, out v) ? v : (DateTime?)null; } }
        public string LicenseSystemId { get { return Value("licensesystemid"); } }
        public string LicenseServerUrl { get { return Value("licenseserverurl"); } }
        public string LicenseServerPassword { get { return Value("licenseserverpassword"); } }
        public StoreLocation? LicenseServerClientCertLoc { get { return EnumValue<StoreLocation>("licenseserverclientcertloc"); } }
        public string LicenseServerClientCertThumb { get { return Value("licenseserverclientcertthumb"); } }
        public StoreLocation? DormeRoServerClientCertLoc { get { return EnumValue<StoreLocation>("dormeroserverclientcertloc"); } }
        public string DormeRoServerClientCertThumb { get { return Value("dormeroserverclientcertthumb"); } }
        public string KioskName { get { return Value("kioskname"); } }
        public string UnitName { get { return Value("unitname"); } }
        public bool GetLicense { get { return values.ContainsKey("getlicense"); } }

        private string Value(string name)
        {
            string v;
            return values.TryGetValue(name, out v) ? v : null;
        }

        private T? EnumValue<T>(string name) where T : struct
        {
            T v;
            return Enum.TryParse(Value(name), true, out v) && Enum.IsDefined(typeof(T), v) ? v : (T?)null;
        }
    }
}
