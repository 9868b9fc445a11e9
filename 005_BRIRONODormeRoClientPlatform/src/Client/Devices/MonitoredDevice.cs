namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    /// <summary>
    /// A monitored device is a pseudo-device with no actual device backing. It is used to
    /// report conditions of the machine itself through the device code.
    /// </summary>
    abstract class MonitoredDevice : KioDevice
    {
        public MonitoredDevice(BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices.Device devSetts) : base(devSetts) { }
    }
}
