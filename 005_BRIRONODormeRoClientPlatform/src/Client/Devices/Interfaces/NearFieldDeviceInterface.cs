/*
 * Near-field interface type between KioDeviceInterface and readers such as RFIdeasDeviceInterface;
 * it only passes the device to its base.
 */
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    internal class NearFieldDeviceInterface : KioDeviceInterface
    {

        public NearFieldDeviceInterface(KioDevice d) : base(d)
        {
            
        }
    }
}
