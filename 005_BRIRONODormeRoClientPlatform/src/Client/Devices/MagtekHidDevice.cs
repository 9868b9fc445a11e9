using System;
using Newtonsoft.Json.Linq;

using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    /// <summary>
    /// A HID magnetic stripe reader. Each swipe is one input report: three track decode statuses,
    /// three track lengths, the card encode type, then 110 bytes for each of tracks 1 to 3. The
    /// tracks are added to the data as Track1..Track3 (bytes).
    /// </summary>
    internal class MagtekHidDevice : KioNavDevice
    {
        const int TrackOffset = 7, TrackSize = 110;

        public MagtekHidDevice(KioSettings.Devices.Device devSetts) : base(devSetts)
        {
            Interface = new HidDeviceInterface(this);
            StartOnThread();
        }

        public override void OnDataRead(byte[] data, int len)
        {
            if (len < TrackOffset + 3 * TrackSize)
            {
                return;
            }
            JObject jobj = new JObject();
            for (int track = 0; track < 3; track++)
            {
                byte[] trackData = new byte[Math.Min((int)data[3 + track], TrackSize)];
                Array.Copy(data, TrackOffset + track * TrackSize, trackData, 0, trackData.Length);
                jobj.Add("Track" + (track + 1), trackData);
            }
            AddData(jobj);
            base.OnDataRead(data, len);
        }
    }
}
