/*
 * Talks to a Sankyo SHT dispenser through the SankyoSHT610API wrapper instead of a file stream.
 * Open connects, keeps the device name the API returns and sends an initialize command; only a
 * positive reply marks the interface open. ExecuteCommand sends commands both here and for the
 * dispenser's Poll, and frees a command's unmanaged data buffer after sending it. Close
 * disconnects by the stored name and then runs the base cleanup.
 */
using BRIRONO.DormeRo.Client.Platform.Client.Devices;
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System;
using System.Text;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    class SHTDispenserInterface : KioDeviceInterface
    {
        private bool _IsOpen;

        /// <summary>
        /// Empty means not connected; Close uses this to decide whether a disconnect is needed.
        /// </summary>
        private string _OpenedDeviceName = String.Empty;

        private WaitHandle _IOWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public SHTDispenserInterface(KioDevice d) : base(d)
        {
            d.MaxOpenRetries = 10;
        }

        public override bool IsOpen
        {
            get
            {
                return _IsOpen;
            }
        }

        public override bool Open()
        {
            // The API writes the connected device's name into this builder.
            StringBuilder strOpenedDevice = new StringBuilder(16);
            UInt32 u32Result;
            try
            {
                u32Result = SankyoSHT610API.ConnectDevice(null, strOpenedDevice);
                if (u32Result != (UInt32)SankyoSHT610API.SankyoSHTResultCodes.SANKYO_SHT_RC_SUCCESS)
                {
                    Log.Err("Error while opening device " + Device.Name + ": result " + u32Result);
                    return false;
                }
                _OpenedDeviceName = strOpenedDevice.ToString();
            }
            catch(Exception ex)
            {
                Log.Err("Exception while opening device " + Device.Name + ": " + ex.Message);
                return false;
            }

            SankyoSHT610API.SankyoSHTCommand stInitCommand = new SankyoSHT610API.SankyoSHTCommand();

            stInitCommand.bCommandCode = (byte)SankyoSHT610API.SankyoSHTCommandCodes.SANKYO_SHT_COMMAND_INITIALIZ;
            stInitCommand.bParameterCode = (byte)SankyoSHT610API.SankyoSHTInitializCommandParamterCodes.SANKYO_SHT_INI_START;
            stInitCommand.Data.dwSize = 0;

            SankyoSHT610API.SankyoSHTReply stInitReply = ExecuteCommand(stInitCommand);
            // If initialization fails, the connection and the stored name remain, so a later Close
            // still disconnects.
            if(stInitReply.replyType != (Byte)SankyoSHT610API.SankyoSHTReplyTypes.SANKYO_SHT_TYPE_POSITIVE)
            {
                Log.Err("Error while initializing device " + Device.Name + ": "
                    + stInitReply.negativeReply.ErrorCode.bE0 + " " + stInitReply.negativeReply.ErrorCode.bE1);
                return false;
            }

            _IsOpen = true;

            return true;
        }

        /// <summary>
        /// Always returns a reply; after an exception it is the default-constructed one and the
        /// data buffer is not freed. When dwSize is positive, lpbBody is freed after the call, so a
        /// command carrying data must not be executed twice.
        /// </summary>
        public SankyoSHT610API.SankyoSHTReply ExecuteCommand(SankyoSHT610API.SankyoSHTCommand cmd)
        {
            SankyoSHT610API.SankyoSHTReply reply = new SankyoSHT610API.SankyoSHTReply();
            try
            {
                SankyoSHT610API.ExecuteCommand(_OpenedDeviceName, cmd, 10000, ref reply);

                if (cmd.Data.dwSize > 0)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cmd.Data.lpbBody);
                }
            }
            catch (Exception ex)
            {
                Log.Err("Error while initializing device " + Device.Name + ": " + ex.Message);
            }

            return reply;
        }

        /// <summary>
        /// Disconnect errors are logged, but the name and open flag are reset regardless.
        /// </summary>
        public override void Close()
        {
            if (_OpenedDeviceName.Length > 0)
            {
                UInt32 u32Result = SankyoSHT610API.DisconnectDevice(_OpenedDeviceName);
                if (u32Result != (UInt32)SankyoSHT610API.SankyoSHTResultCodes.SANKYO_SHT_RC_SUCCESS)
                    Log.Err("Error while closing device " + Device.Name + ": result " + u32Result);
                _OpenedDeviceName = String.Empty;
            }
            _IsOpen = false;
            base.Close();
        }

        /// <summary>
        /// No read is started because replies come back synchronously from ExecuteCommand.
        /// </summary>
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
