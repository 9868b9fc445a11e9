using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>
    /// A dictionary with string keys compared without case, that tells when an entry is set.
    /// </summary>
    public class KWObservableDictionaryIgnoreCase<T> : Dictionary<string, T>, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public KWObservableDictionaryIgnoreCase() : base(StringComparer.OrdinalIgnoreCase) { }

        public new T this[string key]
        {
            get { return base[key]; }
            set
            {
                base[key] = value;
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
