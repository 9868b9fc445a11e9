using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// Calls a delegate on the thread of a synchronizing object (such as a window) when one is
    /// given and the caller is on another thread; else on the calling thread.
    /// </summary>
    public static class EventInvoker
    {
        /// <summary>Calls the action and returns once it has run.</summary>
        public static void Raise<T>(Action<T> action, T arg, object syncObject = null)
        {
            if (action == null) return;
            var sync = syncObject as ISynchronizeInvoke;
            if (sync != null && sync.InvokeRequired)
                sync.Invoke(action, new object[] { arg });
            else
                action(arg);
        }

        /// <summary>Raises the event with the sender and arguments.</summary>
        public static void Raise<TArgs>(EventHandler<TArgs> handler, object sender, TArgs e, object syncObject = null) where TArgs : EventArgs
        {
            if (handler == null) return;
            Raise<TArgs>(args => handler(sender, args), e, syncObject);
        }

        /// <summary>Starts the action and returns at once.</summary>
        public static void RaiseAsync<T>(Action<T> action, T arg, object syncObject = null)
        {
            if (action == null) return;
            var sync = syncObject as ISynchronizeInvoke;
            if (sync != null)
                sync.BeginInvoke(action, new object[] { arg });
            else
                Task.Run(() => action(arg));
        }
    }
}
