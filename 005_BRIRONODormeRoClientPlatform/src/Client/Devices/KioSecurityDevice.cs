using System.IO.Ports;

using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    /// <summary>
    /// A device that tells whether someone stands at the kiosk (a floor mat or a presence sensor);
    /// the session's inactivity check asks it. Null while nothing is known yet.
    /// </summary>
    abstract class KioSecurityDevice : KioDevice
    {
        protected volatile object _userPresent;

        public KioSecurityDevice(KioSettings.Devices.Device devSetts) : base(devSetts)
        {
        }

        public virtual bool? IsUserPresent() { return (bool?)_userPresent; }
    }

    /// <summary>
    /// A mat contact on a serial port: someone is present while the contact closes the port's
    /// CTS line (fed from RTS).
    /// </summary>
    class LarcoMatSerialSecurityDevice : KioSecurityDevice
    {
        readonly SerialPort _port;

        public LarcoMatSerialSecurityDevice(KioSettings.Devices.Device devSetts) : base(devSetts)
        {
            PollMs = 250;
            _port = new SerialPort(devSetts.deviceComPort) { RtsEnable = true };
            Interface = new SerialDeviceInterface(this, _port);
            StartOnThread();
        }

        public override void Poll() { _userPresent = _port.CtsHolding; }
    }

    /// <summary>
    /// A presence sensor with a contact output, wired and read as the serial mat.
    /// </summary>
    class WatchPortDSecurityDevice : LarcoMatSerialSecurityDevice
    {
        public WatchPortDSecurityDevice(KioSettings.Devices.Device devSetts) : base(devSetts)
        {
        }
    }

    /// <summary>
    /// A mat that reports through the keyboard; the main window hands its state on (message 8815).
    /// </summary>
    class LarcoMatUSBKeyboardSecurityDevice : KioSecurityDevice
    {
        public LarcoMatUSBKeyboardSecurityDevice(KioSettings.Devices.Device devSetts) : base(devSetts)
        {
        }

        public void SetUserPresent(bool present) { _userPresent = present; }
    }
}
