/*
 * Declares a WCF service contract through which client processes register with a monitor, report
 * heartbeats, ask to be restarted or exited, run command lines, and pass urgent event log entries
 * through a queue that can be peeked or dequeued.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Service
{
    /// <summary>
    /// The contract namespace becomes part of the WCF contract identity, so clients and service
    /// must agree on it exactly.
    /// </summary>
    [ServiceContract(Namespace = "http://www.kiosk-vendor.example/BRIRONO/DormeRo/Client/Platform/Service/ClientService_IClientMonSvc")]
    interface IClientMonSvc
    {

        /// <summary>
        /// Returns the svn revision
        /// </summary>
        /// <returns>svn revision</returns>
        [OperationContract()]
        int GetSVNRevision();

        /// <summary>
        /// Gets the current instance count
        /// </summary>
        /// <returns>The instance count</returns>
        [OperationContract()]
        int GetInstanceCount();

        /// <summary>
        /// The processId given here is also the key taken by the heartbeat, restart, exit and
        /// command-line operations.
        /// </summary>
        [OperationContract()]
        int RegisterInstance(int processId, int sessionId, string commandLine, string workingDir, bool crashDetect, TimeSpan hangTimeout);

        [OperationContract()]
        bool HeartbeatInstance(int processId);

        [OperationContract()]
        bool RestartInstance(int processId);

        [OperationContract()]
        int ExitInstance(int processId);

        [OperationContract()]
        int ExecuteCommandLine(int processId, string commandLine, string workingDir, bool asSystem);

        [OperationContract()]
        void EnqueueUrgentEventLog(SendEventLogTask.EventLogEntry entry);

        /// <summary>
        /// Follows the Try pattern: the bool reports whether an entry was returned, and WCF carries
        /// the out value back in the reply.
        /// </summary>
        [OperationContract()]
        bool TryPeekUrgentEventLog(out SendEventLogTask.EventLogEntry entry);

        [OperationContract()]
        bool TryDequeueUrgentEventLog(out SendEventLogTask.EventLogEntry entry);

    }

}
