using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    public class KWObservableCollection<T> : ObservableCollection<T>
    {
        public KWObservableCollection() { }

        public KWObservableCollection(IEnumerable<T> collection) : base(collection) { }
    }
}
