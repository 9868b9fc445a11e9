using System;
using System.Threading.Tasks;

namespace BRIRONO.Shared.UtilityLib.ExtensionMethods
{
    public static class EventExtensions
    {
        /// <summary>Calls the handler, if any, holding the sync object's lock when one is given.</summary>
        public static void Raise<T>(this Action<T> handler, T arg, object syncObject)
        {
            if (handler == null) return;
            if (syncObject == null)
            {
                handler(arg);
                return;
            }
            lock (syncObject) handler(arg);
        }

        /// <summary>Calls the handler, if any, on a thread-pool thread.</summary>
        public static void RaiseAsync(this EventHandler handler, object sender, EventArgs e)
        {
            if (handler == null) return;
            Task.Run(() => handler(sender, e));
        }
    }
}
