/*
 * Describes a running item that can be shut down or killed.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    interface IShutdownWait
    {

        string Description { get; }

        TimeSpan MinWaitTime { get; }

        bool IsRunning { get; }

        void Shutdown();

        void Kill();



    }
}
