using System;
using System.Diagnostics;
using System.ServiceModel;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
    /// <summary>
    /// The client's side of the service's IClientMonSvc, for one client instance. Every call gives
    /// null or false when the service cannot be reached.
    /// </summary>
    internal class ClientServiceHelper : IDisposable
    {
        private static readonly Uri ServiceUri = new Uri("net.pipe://localhost/BRIRONO/KioWare/Client/Platform/Service/ClientService_IClientMonSvc");

        private readonly int _processId;
        private readonly int _sessionId;
        private readonly string _commandLine;
        private readonly string _workingDir;
        private readonly bool _crashDetect;
        private readonly TimeSpan _hangTimeout;
        private readonly Stopwatch _sinceHeartbeat = new Stopwatch();
        private ChannelFactory<IClientMonSvc> _factory;

        public ClientServiceHelper(int processId, int sessionId, string commandLine, string workingDir, bool crashDetect, TimeSpan hangTimeout)
        {
            _processId = processId;
            _sessionId = sessionId;
            _commandLine = commandLine;
            _workingDir = workingDir;
            _crashDetect = crashDetect;
            _hangTimeout = hangTimeout;
            _factory = new ChannelFactory<IClientMonSvc>(new NetNamedPipeBinding(), new EndpointAddress(ServiceUri));
        }

        private T? Call<T>(Func<IClientMonSvc, T> call) where T : struct
        {
            IClientMonSvc channel = null;
            try
            {
                channel = _factory.CreateChannel();
                T result = call(channel);
                ((IClientChannel)channel).Close();
                return result;
            }
            catch (Exception)
            {
                if (channel != null)
                    ((IClientChannel)channel).Abort();
                return null;
            }
        }

        public int? RegisterInstance()
        {
            _sinceHeartbeat.Restart();
            return Call(svc => svc.RegisterInstance(_processId, _sessionId, _commandLine, _workingDir, _crashDetect, _hangTimeout));
        }

        /// <summary>Sends a heartbeat when a quarter of the hang timeout has passed since the last one.</summary>
        public void DoHBIfNeeded()
        {
            if (_hangTimeout <= TimeSpan.Zero || _sinceHeartbeat.Elapsed < TimeSpan.FromTicks(_hangTimeout.Ticks / 4))
                return;
            _sinceHeartbeat.Restart();
            Call(svc => svc.HeartbeatInstance(_processId));
        }

        public bool RestartInstance()
        {
            return Call(svc => svc.RestartInstance(_processId)) ?? false;
        }

        public int? ExitInstance()
        {
            return Call(svc => svc.ExitInstance(_processId));
        }

        /// <summary>Starts a command line in this instance's session; the process id, or null.</summary>
        public int? ExecuteCommandLine(string commandLine, bool asSystem)
        {
            return ExecuteCommandLine(commandLine, _workingDir, asSystem);
        }

        public int? ExecuteCommandLine(string commandLine, string workingDir, bool asSystem)
        {
            int? pid = Call(svc => svc.ExecuteCommandLine(_processId, commandLine, workingDir, asSystem));
            return pid > 0 ? pid : null;
        }

        public bool EnqueueUrgentEventLog(SendEventLogTask.EventLogEntry entry)
        {
            return Call(svc => { svc.EnqueueUrgentEventLog(entry); return true; }) ?? false;
        }

        public bool TryPeekUrgentEventLog(out SendEventLogTask.EventLogEntry entry)
        {
            SendEventLogTask.EventLogEntry found = null;
            bool ok = Call(svc => svc.TryPeekUrgentEventLog(out found)) ?? false;
            entry = found;
            return ok;
        }

        public bool TryDequeueUrgentEventLog(out SendEventLogTask.EventLogEntry entry)
        {
            SendEventLogTask.EventLogEntry found = null;
            bool ok = Call(svc => svc.TryDequeueUrgentEventLog(out found)) ?? false;
            entry = found;
            return ok;
        }

        public void Dispose()
        {
            if (_factory == null)
                return;
            try { _factory.Close(); }
            catch (Exception) { _factory.Abort(); }
            _factory = null;
        }
    }
}
