using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Implemented to interface with DormeRo. 
    /// </summary>
    public interface IDormeRoAddin
    {

        /// <summary>
        /// Name of the addin
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Unique Addin Id
        /// </summary>
        Guid UniqueId { get; }

        /// <summary>
        /// Version number
        /// </summary>
        Version Version { get; }

        /// <summary>
        /// Addin Load method
        /// </summary>
        /// <param name="host">Host instance providing addin access to DormeRo</param>
        void Load(IDormeRoHost host);

        /// <summary>
        /// Addin UnLoad method
        /// </summary>
        void UnLoad();

    }


}
