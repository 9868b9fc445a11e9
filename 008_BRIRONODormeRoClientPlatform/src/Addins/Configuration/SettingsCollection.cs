using System.Collections.Generic;

namespace BRIRONO.DormeRo.Client.Platform.Addins.Configuration
{
    /// <summary>
    /// Represents a collection of <see cref="KeyValuePair"/> settings.
    /// </summary>
    public sealed class SettingsCollection : SettingsCollectionBase
    {

    }
}
