/*
 * Adapts the ChipDNA device to the common interface without any stream. It always reports open,
 * and Open and ReadAsync succeed without doing any I/O. Its wait handle is an auto-reset event
 * that nothing in this class sets, so the device's work happens in its own Poll.
 */
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    class ChipDNAInterface : KioDeviceInterface
    {
        private WaitHandle _IOWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public ChipDNAInterface(DormeRo.Client.Platform.Client.Devices.KioDevice d) : base(d)
        {
            d.MaxOpenRetries = 10;
        }

        public override bool IsOpen
        {
            get
            {
                return true;
            }
        }

        public override bool Open()
        {
            return true;
        }

        public override void Close()
        {
            base.Close();
        }

        public override bool ReadAsync()
        {
            return true;
        }
        public override WaitHandle IOWaitHandle
        {
            get
            {
                return _IOWaitHandle;
            }
        }
    }
}
