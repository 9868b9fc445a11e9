/*
 * Abstract near-field device type between KioNavDevice and concrete readers such as RFIdeasDevice;
 * its constructor only forwards the device settings, and it adds no behaviour.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices 
{
    internal abstract class KioNearFieldDevice : KioNavDevice
    {
  
        public KioNearFieldDevice(Device devSetts)
            : base(devSetts)
        {
            
        }
        
    }

}
