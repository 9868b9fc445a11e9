/*
 * Base class for objects called across AppDomain boundaries that sets how long the remoting lease
 * keeps them alive. Infinite returns no lease, Normal gets a 60-second lease renewed by calls, and
 * DisposeRequired also sponsors itself until Dispose stops the renewals.
 */
using System;
using System.Runtime.Remoting.Lifetime;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    abstract class KioMarshalByRefObject
        : MarshalByRefObject, IDisposable, ISponsor
    {
        bool disposed = false;

        public enum LifetimeModes
        {
            Normal,
            DisposeRequired,
            Infinite
        }

        protected abstract LifetimeModes LifetimeMode { get; }

        ~KioMarshalByRefObject() { Dispose(); }
        
        public virtual void Dispose() { disposed = true; }

        public override Object InitializeLifetimeService()
        { // return null for infinite lease time
            if (LifetimeMode == LifetimeModes.Infinite) return null;
            var lease = base.InitializeLifetimeService() as ILease;
            // Lease times can be changed only while the lease is still in its initial state.
            if (lease != null && lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.FromSeconds(60);
                lease.SponsorshipTimeout = TimeSpan.FromSeconds(120);
                lease.RenewOnCallTime = TimeSpan.FromSeconds(60);
                // The object registers itself as its own sponsor, so Renewal decides what happens
                // each time the lease runs out.
                if (LifetimeMode == LifetimeModes.DisposeRequired) lease.Register(this);
            }
            return lease;
        }

        public TimeSpan Renewal(ILease lease)
        { // return 0 if class instance was disposed, causes lease to not renew
            if (disposed) return TimeSpan.Zero;
            // Until Dispose is called, each expiry extends the lease by another 60 seconds.
            return TimeSpan.FromSeconds(60);
        }
    }
}
