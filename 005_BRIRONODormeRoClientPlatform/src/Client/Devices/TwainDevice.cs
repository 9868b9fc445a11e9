/*
 * Imaging device that uses a TwainDeviceInterface; constructing an instance sets the static
 * _s_oneInstanceExists flag, which all instances share.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    internal class TwainDevice : KioImagingDevice
    {
        internal static bool _s_oneInstanceExists = false;

        public TwainDevice(Device devSetts)
            : base(devSetts)
        {
            
            Interface = new TwainDeviceInterface(this);
            _s_oneInstanceExists = true;
        }
    }
}
