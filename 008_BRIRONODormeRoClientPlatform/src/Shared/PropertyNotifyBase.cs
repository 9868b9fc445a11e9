using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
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

        private bool _dirty;

        /// <summary>
        /// True after a change to this object or to any object or list it holds in its saved
        /// properties; clearing it clears them all.
        /// </summary>
        [JsonIgnore]
        public virtual bool Dirty
        {
            get { return _dirty || Held().Any(held => held.Dirty); }
            set
            {
                _dirty = value;
                if (!value)
                    foreach (IObjectDirty held in Held())
                        held.Dirty = false;
            }
        }

        private IEnumerable<IObjectDirty> Held()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && !p.IsDefined(typeof(JsonIgnoreAttribute), true) && typeof(IObjectDirty).IsAssignableFrom(p.PropertyType))
                .Select(p => p.GetValue(this) as IObjectDirty).Where(held => held != null);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            Dirty = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
