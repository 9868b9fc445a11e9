using System;
using System.Linq;
using System.Windows.Controls;

namespace BRIRONO.DormeRo.Client.Platform.Addins.ConfigUI
{
    /// <summary>
    /// Implemented by addin to provide views in DormeRo's Configuration Editor user interface
    /// </summary>
    public interface IConfigUIAddin
    {

        /// <summary>
        /// The config UI addin name
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// The config UI addin description
        /// </summary>
        string Description { get; }
        
        /// <summary>
        /// The unique id assigned to the config UI addin
        /// </summary>
        Guid UniqueId { get; }
        
        /// <summary>
        /// The addin version
        /// </summary>
        Version Version { get; }
        
        /// <summary>
        /// Addin image/logo to display
        /// </summary>
        object Image { get; }
        
        /// <summary>
        /// Preferred presentation mode for the addin when creating its UI for config editor
        /// </summary>
        PresentionModes PresentationMode { get; }

        /// <summary>
        /// Method to request an addin to create the UI Control for the config UI editor
        /// </summary>
        /// <param name="host">Host interfaces that can be contacted by the addin</param>
        /// <returns>View to host in config UI editor</returns>
        object CreateView(IConfigUIHost host);

        /// <summary>
        /// Method to request an addin load its settings from the current settings file
        /// </summary>
        void LoadSettings();

        /// <summary>
        /// method to request an addin save its settings to the current settings file
        /// </summary>
        void SaveSettings();

        /// <summary>
        /// method to request an addin to reset its settings back to factory defaults
        /// </summary>
        void ResetSettings();

    }

    /// <summary>
    /// The preferred way the UI Control will be displayed
    /// </summary>
    public enum PresentionModes
    {
        /// <summary>
        /// hosted in a property page
        /// </summary>
        PropertyPage,
        /// <summary>
        /// isolated and should consume maximum available screen dimensions
        /// </summary>
        FullWidth
    }

}
