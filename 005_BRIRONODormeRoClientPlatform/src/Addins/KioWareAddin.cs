/*
 * Forwards calls to a wrapped add-in that Init supplies, and keeps the add-in's type name and
 * assembly location. Init must run before the other members, since each one reads Addin. Name,
 * UniqueId and Version never pass on the wrapped add-in's exceptions. Load and UnLoad do pass them
 * on, but they still record or clear Host.
 */
using System;
using BRIRONO.DormeRo.Client.Platform.Addins;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    /// <summary>
    /// Wraps another IDormeRoAddin so the host gets null or Guid.Empty from the identity getters
    /// instead of the wrapped add-in's exceptions.
    /// </summary>
    class DormeRoAddin : KioMarshalByRefObject, IDormeRoAddin
    {
        protected override KioMarshalByRefObject.LifetimeModes LifetimeMode
        {
            get
            {
                return KioMarshalByRefObject.LifetimeModes.Infinite;
            }
        }

        public IDormeRoAddin Addin
        {
            get;
            private set;
        }

        public IDormeRoHost Host
        {
            get;
            set;
        }

        public string AddinPath
        {
            get;
            private set;
        }


        public string AddinTypeName
        {
            get;
            private set;
        }

        public string Name
        {
            get
            {
                try
                {
                    return Addin.Name;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Any exception gives Guid.Empty, including the NullReferenceException thrown when Init
        /// has not run and Addin is null.
        /// </summary>
        public Guid UniqueId
        {
            get
            {
                try
                {
                    return Addin.UniqueId;
                }
                catch (Exception)
                {
                    return Guid.Empty;
                }
            }
        }

        public Version Version
        {
            get
            {
                try
                {
                    return Addin.Version;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// The finally block sets Host even when the wrapped Load throws, and the exception still
        /// reaches the caller.
        /// </summary>
        public void Load(IDormeRoHost host)
        {
            try
            {
                Addin.Load(host);
            }
            finally
            {
                Host = host;
            }
        }

        /// <summary>
        /// Host is cleared even if the wrapped UnLoad throws.
        /// </summary>
        public void UnLoad()
        {
            try
            {
                Addin.UnLoad();
            }
            finally
            {
                Host = null;
            }
        }

        /// <summary>
        /// With a null addin, Addin is set to null first and then GetType throws, so AddinTypeName
        /// and AddinPath stay unchanged.
        /// </summary>
        public void Init(IDormeRoAddin addin)
        {
            Addin = addin;
            AddinTypeName = addin.GetType().FullName;
            AddinPath = addin.GetType().Assembly.Location;
        }
    }
}
