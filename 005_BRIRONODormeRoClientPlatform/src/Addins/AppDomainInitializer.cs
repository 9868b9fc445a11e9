/*
 * Opens logging inside a new addin domain, using an event source passed in from the host.
 */
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    class AppDomainInitializer
        : KioMarshalByRefObject
    {
        protected override LifetimeModes LifetimeMode
        { get { return KioMarshalByRefObject.LifetimeModes.DisposeRequired; } }

        /// <summary>
        /// Marked Serializable, so the struct crosses into the other domain as a copy.
        /// </summary>
        [Serializable]
        public struct InitParams
        {
            public string DefaultEventLogSource;
        }
        
        public void Init(InitParams @params)
        {
            Log._Open(@params.DefaultEventLogSource);
        }
    }
}
