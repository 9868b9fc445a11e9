using System;
using System.IO.Ports;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    /// <summary>
    /// A device on a serial port that the device reads in its own Poll. The optional onOpened
    /// runs after each open; when it returns false the port is closed again.
    /// </summary>
    internal class SerialDeviceInterface : SimpleDeviceInterface
    {
        readonly SerialPort _port;
        readonly Func<SerialDeviceInterface, SerialPort, bool> _onOpened;

        public SerialDeviceInterface(KioDevice d, SerialPort port, Func<SerialDeviceInterface, SerialPort, bool> onOpened = null) : base(d)
        {
            _port = port;
            _onOpened = onOpened;
            DevicePath = port.PortName;
        }

        public override bool IsOpen { get { return _port.IsOpen; } }

        public override bool Open()
        {
            if (!_port.IsOpen)
            {
                _port.Open();
            }
            if (_onOpened != null && !_onOpened(this, _port))
            {
                Close();
                return false;
            }
            return true;
        }

        public override void Close()
        {
            try
            {
                _port.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
