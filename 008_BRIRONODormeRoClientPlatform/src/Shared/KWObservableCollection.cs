using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// A settings list: dirty after an item is added, removed or moved, or when an item is.
    /// </summary>
    public class KWObservableCollection<T> : ObservableCollection<T>, IObjectDirty
    {
        private bool _dirty;

        public KWObservableCollection() { }

        public KWObservableCollection(IEnumerable<T> collection) : base(collection) { }

        public bool Dirty
        {
            get { return _dirty || this.OfType<IObjectDirty>().Any(item => item.Dirty); }
            set
            {
                _dirty = value;
                if (!value)
                    foreach (IObjectDirty item in this.OfType<IObjectDirty>())
                        item.Dirty = false;
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            _dirty = true;
            base.OnCollectionChanged(e);
        }
    }
}
