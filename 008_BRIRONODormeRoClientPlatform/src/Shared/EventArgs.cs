/*
 * Generic EventArgs carrying one value of type T in Item, default(T) when none is given.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{

    internal class EventArgs<T>:EventArgs
    {
        public T Item { get; protected set; }
        public EventArgs():this(default(T))
        {
        }
        public EventArgs(T item)
        {
            this.Item = item;
        }
    }
}
