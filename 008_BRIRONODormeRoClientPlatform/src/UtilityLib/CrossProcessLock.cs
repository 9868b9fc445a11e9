using System;
using System.Threading;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// A lock shared by every process of the machine, over a named mutex. It may be entered again
    /// by the thread that holds it; each Enter needs its own Exit.
    /// </summary>
    public sealed class CrossProcessLock : IDisposable
    {
        private Mutex _mutex;
        private int _enterCount;

        private CrossProcessLock(string name)
        {
            _mutex = new Mutex(false, name.Replace('\\', '_'));
        }

        public static CrossProcessLock Create(string name)
        {
            return new CrossProcessLock(name);
        }

        public static CrossProcessLock EnterLock(string name)
        {
            var cpLock = Create(name);
            cpLock.Enter();
            return cpLock;
        }

        public static bool TryEnterLock(string name, out CrossProcessLock cpLock)
        {
            return TryEnterLock(name, 0, out cpLock);
        }

        public static bool TryEnterLock(string name, int millisecondsTimeout, out CrossProcessLock cpLock)
        {
            cpLock = Create(name);
            if (cpLock.TryEnter(millisecondsTimeout))
                return true;

            cpLock.Dispose();
            cpLock = null;
            return false;
        }

        private bool TryEnter(int millisecondsTimeout)
        {
            try
            {
                if (!_mutex.WaitOne(millisecondsTimeout))
                    return false;
            }
            catch (AbandonedMutexException)
            {
                // The owner ended without releasing it; the lock now belongs to this thread.
            }
            _enterCount++;
            return true;
        }

        public void Enter()
        {
            TryEnter(Timeout.Infinite);
        }

        public void Exit()
        {
            if (_enterCount <= 0)
                return;
            _enterCount--;
            _mutex.ReleaseMutex();
        }

        public void Dispose()
        {
            if (_mutex == null)
                return;
            while (_enterCount > 0)
                Exit();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
