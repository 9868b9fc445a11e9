/*
 * Base class for imaging device interfaces. Each subclass supplies Acquire. A last image path is
 * stored and read under a Monitor lock, so another thread can fetch it, as KioImagingDevice does
 * when it reports data. Each new instance also builds its own default image path from a static
 * creation counter.
 */
using System.Threading;

using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    internal abstract class ImagingDeviceInterface : SimpleDeviceInterface
    {
        /// <summary>
        /// Counts imaging interfaces created across all instances. The constructor uses the current
        /// value as a per-device folder name and then increments it.
        /// </summary>
        private static int _deviceCreateInd = 0;

        /// <summary>
        /// Abstract capture step that each concrete imaging interface supplies.
        /// </summary>
        public abstract bool Acquire();

        private string _lastImagePath = "";
        public string GetLastImagePath()
        {
            string res;
            
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                Monitor.Enter((lockObject = this._lastImagePath), ref lockTaken);
            
                res = (string)this._lastImagePath.Clone();

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
            return res;
        }
        public void SetLastImagePath(string v)
        {
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                Monitor.Enter((lockObject = this._lastImagePath), ref lockTaken);

                this._lastImagePath = v;

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        internal string _defaultImagePath;

        public ImagingDeviceInterface(KioDevice d) : base(d)
        {
            // The first instance gets a path ending in Devices/Imaging/0/im.png and the second one
            // ending in Devices/Imaging/1/im.png. The combined part is appended directly to the
            // session temp directory string.
            _defaultImagePath = Globals.DefaultSessionTempDataDirectory + System.IO.Path.Combine("Devices", "Imaging", _deviceCreateInd.ToString(), "im.png");
            _deviceCreateInd++;
        }
    }
}
