using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// A piece of work for the remote management server, run once on a worker thread. Its result
    /// is in TaskResult once WaitHandle is set, and is handed to TaskComplete.
    /// </summary>
    internal abstract class ServerTaskBase<T> : IShutdownWait, IDisposable
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private volatile bool _isRunning, _shutDown, _killed;

        public event EventHandler<ServerTaskCompleteEventArgs<T>> TaskComplete;

        public WaitHandle WaitHandle => _done;

        public ServerTaskResult<T> TaskResult { get; private set; }

        protected abstract ServerTaskResult<T> Execute();

        public void ExecuteAsync()
        {
            if (_shutDown)
                return;
            _isRunning = true;
            Task.Run(() =>
            {
                try
                {
                    TaskResult = Execute();
                }
                catch (Exception ex)
                {
                    TaskResult = new ServerTaskResult<T>(default(T), ex, false);
                }
                finally
                {
                    _isRunning = false;
                    _done.Set();
                }
                if (!_killed)
                    TaskComplete?.Invoke(this, new ServerTaskCompleteEventArgs<T>(TaskResult));
            });
        }

        public virtual string Description => GetType().Name;

        public TimeSpan MinWaitTime => TimeSpan.FromSeconds(5);

        public bool IsRunning => _isRunning;

        /// <summary>The request in progress is let finish; nothing new is started.</summary>
        public void Shutdown()
        {
            _shutDown = true;
        }

        /// <summary>Nothing new is started, and the request in progress is abandoned: its result is not handed on.</summary>
        public void Kill()
        {
            _shutDown = _killed = true;
            _isRunning = false;
            _done.Set();
        }

        public void Dispose()
        {
            _done.Dispose();
        }
    }
}
