using System.Collections.Generic;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// Keeps the last MaxSize items added; index 0 is the oldest of them.
    /// </summary>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly Queue<T> _items;

        public CircularBuffer(int maxSize)
        {
            MaxSize = maxSize;
            _items = new Queue<T>(maxSize);
        }

        public int MaxSize { get; private set; }

        public int Count => _items.Count;

        public T this[int index] => System.Linq.Enumerable.ElementAt(_items, index);

        public void Add(T item)
        {
            if (_items.Count == MaxSize)
                _items.Dequeue();
            _items.Enqueue(item);
        }

        public void Clear()
        {
            _items.Clear();
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
