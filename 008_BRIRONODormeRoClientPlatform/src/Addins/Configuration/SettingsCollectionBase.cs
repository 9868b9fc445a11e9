using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRONO.DormeRo.Client.Platform.Addins.Configuration
{
    /// <summary>
    /// Setting values by name; written to JSON as a plain dictionary.
    /// </summary>
    [Serializable]
    public abstract class SettingsCollectionBase : Dictionary<string, SettingValue>
    {
        protected SettingsCollectionBase() { }

        protected SettingsCollectionBase(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
