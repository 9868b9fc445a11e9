using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    internal partial class KioSettings : PropertyNotifyBase
    {
        /// <summary>What a settings package is made with.</summary>
        [Flags]
        public enum PackageOptions
        {
            Default = 0,
            /// <summary>On import the package is merged into the settings present.</summary>
            MergePackage = 1,
            /// <summary>The exported data folders go into the package as ASSETS.ZIP.</summary>
            IncludeAssets = 2,
        }
    }
}
