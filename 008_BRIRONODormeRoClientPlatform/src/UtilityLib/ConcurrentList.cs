using System;
using System.Collections;
using System.Collections.Generic;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// A list that may be used from several threads at once; enumerating it walks a copy, so the
    /// list may change while it is walked.
    /// </summary>
    public class ConcurrentList<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public void Add(T item)
        {
            lock (_items) _items.Add(item);
        }

        public bool Remove(T item)
        {
            lock (_items) return _items.Remove(item);
        }

        public int RemoveAll(Predicate<T> match)
        {
            lock (_items) return _items.RemoveAll(match);
        }

        public void Clear()
        {
            lock (_items) _items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] copy;
            lock (_items) copy = _items.ToArray();
            return ((IEnumerable<T>)copy).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
