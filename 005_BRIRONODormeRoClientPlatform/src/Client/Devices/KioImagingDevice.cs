/*
 * Base class for imaging devices. Each data read adds the interface's stored last image path as an
 * ImagePath field to the device data, then passes the raw bytes on to KioNavDevice's normal
 * handling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BRIRONO.DormeRo.Client.Platform.Shared;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices 
{
    internal abstract class KioImagingDevice : KioNavDevice
    {

        public KioImagingDevice(Device devSetts)
            : base(devSetts)
        {
            
        }

        public override void OnDataRead(byte[] data, int len)
        {
            JObject jdata = new JObject();
            jdata.Add("ImagePath", InterfaceAsImaging.GetLastImagePath());
            AddData(jdata);
            base.OnDataRead(data, len);
        }
    }

}
