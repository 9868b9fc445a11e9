using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// Base of the settings and view objects: raises PropertyChanged and marks itself dirty on
    /// every change.
    /// </summary>
    public abstract class PropertyNotifyBase : INotifyPropertyChanged, IObjectDirty
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonIgnore]
        public virtual bool Dirty { get; set; }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            Dirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
