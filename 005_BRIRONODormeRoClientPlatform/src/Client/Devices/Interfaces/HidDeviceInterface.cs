using System.IO;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    /// <summary>
    /// A HID device read as a file: the device path is the device's openMatch setting. Reads go
    /// through the base class's async FileStream read.
    /// </summary>
    internal class HidDeviceInterface : KioDeviceInterface
    {
        public HidDeviceInterface(KioDevice d) : base(d)
        {
        }

        public override bool Open()
        {
            lock (_openDeviceLockObj)
            {
                string path = Device.Setts.openMatch;
                if (path == null || KioDevice.IsDevicePathInUse(path))
                {
                    return false;
                }
                _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, _readBuf.Length, true);
                DevicePath = path;
                return true;
            }
        }
    }
}
