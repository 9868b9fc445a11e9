using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    /// <summary>
    /// An interface without I/O, for devices that read their state themselves in Poll.
    /// </summary>
    internal class SimpleDeviceInterface : KioDeviceInterface
    {
        bool _isOpen;
        readonly WaitHandle _IOWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public SimpleDeviceInterface(KioDevice d) : base(d)
        {
        }

        public override bool IsOpen { get { return _isOpen; } }

        public override WaitHandle IOWaitHandle { get { return _IOWaitHandle; } }

        public override bool Open() { return _isOpen = true; }

        public override void Close() { _isOpen = false; }

        public override bool ReadAsync() { return true; }
    }
}
