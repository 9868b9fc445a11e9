/*
 * Drives an RF IDeas reader through the static pcProxDLLAPI wrapper, connecting over USB when no
 * COM port is configured and over serial otherwise. Open resets any earlier connection and sizes
 * an idle-poll counter. Poll reads the active card ID into eight bytes and hands it to the
 * device's OnDataRead. After about 800 ms of empty polls, the device's last ID is cleared so the
 * same card can be reported again. Library errors close the connection and throw.
 */
using System;
using System.Threading;

using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    internal class RFIdeasDeviceInterface : NearFieldDeviceInterface
    {
        uint _polledZero = 0;
        bool _isOpen = false;
        /// <summary>
        /// Number of consecutive empty polls after which the last ID is cleared; it stays 1 when
        /// PollMs is 800 or more.
        /// </summary>
        uint _polledZeroReset = 1;

        WaitHandle _IOWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public RFIdeasDeviceInterface(KioDevice d) : base(d)
        {
            
        }

        public override bool IsOpen { get { return _isOpen; } }

        public override bool Open()
        {
            // Closing first means a reopen starts disconnected and with the last ID cleared.
            Close();

            ushort connErr;

            if (string.IsNullOrEmpty(Device.Setts.deviceComPort))
            {
                //usb
                connErr = RFIDeas_pcProxAPI.pcProxDLLAPI.usbConnect();
            }
            else
            {
                //serial
                connErr = RFIDeas_pcProxAPI.pcProxDLLAPI.comConnectPort(
                    ushort.Parse(Device.Setts.deviceComPort)
                );
            }

            // The library reports success as 1; any other result marks the device unrecoverable
            // before the exception is thrown.
            if (connErr != 1)
            {
                Device._StatusFlags |= Shared.DeviceSupport.StatusFlags.NoRecoverError;
                throw new Exception("Error " + RFIDeas_pcProxAPI.pcProxDLLAPI.GetLastLibErr());
            }

            // With the 200 ms poll that RFIdeasDevice sets, this gives 800 / 200 = 4 empty polls,
            // about 800 ms.
            if (Device.PollMs < 800)
            {
                _polledZeroReset = 800 / (uint)Device.PollMs;
            }

            this._isOpen = true;
            return true;
        }

        public override void Close() {
            if (string.IsNullOrEmpty(Device.Setts.deviceComPort))
            {
                RFIDeas_pcProxAPI.pcProxDLLAPI.USBDisconnect();
            }
            else
            {
                RFIDeas_pcProxAPI.pcProxDLLAPI.ComDisconnect();
            }

            _isOpen = false;
            ((RFIdeasDevice)Device)._lastId = -1;
        }

        /// <summary>
        /// Reading happens in Poll, so there is no separate asynchronous read to start.
        /// </summary>
        public override bool ReadAsync()
        {
            return true;
        }

        public override WaitHandle IOWaitHandle { get { return _IOWaitHandle; } }

        public override void Poll()
        {
            byte[] data = new byte[8];
            int bits = RFIDeas_pcProxAPI.pcProxDLLAPI.getActiveID(8);

            // The ID must fit the eight bytes copied below; a 26-bit card fills part of them.
            if (bits > data.Length * 8)
            {
                throw new Exception("getActiveID returned wrong number of bits");
            }

            // Card data is forwarded only while the app reports Ready; otherwise the poll counts
            // as empty.
            if (bits > 0 && (KioApp.Ready==true))
            {
                for (int i = 0; i < 8; i++)
                {
                    data[i] = RFIDeas_pcProxAPI.pcProxDLLAPI.getActiveID_byte((short)i);
                }

                Device.OnDataRead(data, 8);

                _polledZero = 0;
            }
            else
            {
                // Only the poll that reaches the reset count clears the last ID and skips the
                // error check. Later empty polls keep counting past it without clearing again
                // until a card read sets the counter back to 0.
                if (++_polledZero == _polledZeroReset)
                {
                    ((RFIdeasDevice)Device)._lastId = -1;
                    return;
                }
                
                // A nonzero library error during an empty poll is treated as a lost device: Close
                // also clears the last ID, and the exception reaches the caller.
                int err = RFIDeas_pcProxAPI.pcProxDLLAPI.GetLastLibErr();

                if(err != 0)
                {
                    Close();
                    throw new Exception("RF Ideas Lib Error " + err + ".  Is the device connected?");
                }
            }
        }

    }
}
