/*
 * Runs the Sankyo SHT610 dispenser as a polled device that sends one command per poll. Callers
 * queue a command with SetCurrentCommand and later fetch its reply with GetLastResult. When
 * nothing is queued, Poll sends a sensor-read request instead and keeps the first byte of the
 * answer. GetStatus turns that sensor byte and the waiting flag into status flags merged with the
 * base status. _CommandWaiting, CurrentCommand and LastReply are shared between caller threads and
 * the polling thread under LockObject.
 */
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using System;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    class SankyoSHT610Dispenser : KioDevice
    {
        /// <summary>
        /// The property takes no lock itself; SetCurrentCommand and Poll access it under
        /// LockObject.
        /// </summary>
        private SankyoSHT610API.SankyoSHTCommand _CurrentCommand;

        public SankyoSHT610API.SankyoSHTCommand CurrentCommand
        {
            get { return _CurrentCommand; }
            set { _CurrentCommand = value; }
        }

        private SankyoSHT610API.SankyoSHTReply _LastReply;

        public SankyoSHT610API.SankyoSHTReply LastReply
        {
            get { return _LastReply; }
            set { _LastReply = value; }
        }

        /// <summary>
        /// True from queuing a command until Poll has stored its reply; while it is set, new
        /// commands are refused and status shows Busy.
        /// </summary>
        private Boolean _CommandWaiting;

        /// <summary>
        /// Returns false while a command is still waiting, so callers must retry once the reply is
        /// in. Non-null Data is copied into unmanaged memory, which
        /// SHTDispenserInterface.ExecuteCommand frees after sending; with null Data the size stays
        /// zero and no body is sent.
        /// </summary>
        public bool SetCurrentCommand(byte CommandCode, byte ParameterCode, byte[] Data)
        {
            lock (LockObject)
            {
                if (_CommandWaiting)
                    return false;

                SankyoSHT610API.SankyoSHTCommand newCmd = new SankyoSHT610API.SankyoSHTCommand();

                newCmd.bCommandCode = CommandCode;
                newCmd.bParameterCode = ParameterCode;

                if (Data != null)
                { 
                    newCmd.Data.lpbBody = System.Runtime.InteropServices.Marshal.AllocHGlobal(Data.Length);
                    System.Runtime.InteropServices.Marshal.Copy(Data, 0, newCmd.Data.lpbBody, Data.Length);
                    newCmd.Data.dwSize = (uint)Data.Length;
                }

                CurrentCommand = newCmd;
                _CommandWaiting = true;
            }
            return true;
        }



        /// <summary>
        /// Keeps this starting value until the first successful sensor read replaces it.
        /// </summary>
        private Byte LastSensorRead = 88;

        /// <summary>
        /// Returns the reply to the most recent queued command; sensor-read replies are never
        /// stored here.
        /// </summary>
        public SankyoSHT610API.SankyoSHTReply GetLastResult()
        {
            lock (LockObject)
            {
                return LastReply;
            }
        }

        public SankyoSHT610Dispenser(Shared.KioSettings.Devices.Device devSetts) : base(devSetts)
        {
            PollMs = 1000;
            Interface = new SHTDispenserInterface(this);

            StartOnThread();
        }

        public virtual bool IsEncrypted()
        {
            return false;
        }

        /// <summary>
        /// Each check tests one bit of the last sensor byte, and the result is OR-ed with the base
        /// status so flags set elsewhere are kept.
        /// </summary>
        public override BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.KioDeviceStatus GetStatus()
        {
            Shared.DeviceSupport.StatusFlags mydStatus = (Shared.DeviceSupport.StatusFlags)0;

            if (_CommandWaiting)
                mydStatus |= BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.StatusFlags.Busy;

            /// LESS.1.4 and LESS.2.4 are Lower byte "1" bits 4 and 5 respectively
  
            if ((LastSensorRead & ((Byte)SankyoSHT610API.SankyoSHTActiveBits.ACTV_LESSZ_W1_4)) == 0)
            {
                mydStatus |= Shared.DeviceSupport.StatusFlags.OffLine;
            }
            /// Less.1.2 and Less.2.2 are upper byte "1" bits 4 and 5. Both normally would never be set, but
            /// equipment failure isn't going to be detectable in normal operation here
            if ((LastSensorRead & ((Byte)SankyoSHT610API.SankyoSHTActiveBits.ACTV_LESSZ_W1_2)) > 0)
            {
                mydStatus |= Shared.DeviceSupport.StatusFlags.LowPaper;
            }

            if ((LastSensorRead & ((Byte)SankyoSHT610API.SankyoSHTActiveBits.ACTV_SENS_JMECERR)) > 0)
            {
                mydStatus |= Shared.DeviceSupport.StatusFlags.PaperJam;
            }

            mydStatus |= Status.Status;


            return new BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport.KioDeviceStatus(mydStatus);
        }

        /// <summary>
        /// Reads the first byte of the reply's fixed body buffer, which is why the method is
        /// unsafe; Poll calls it only for a positive reply.
        /// </summary>
        unsafe private Byte GetSensorByte(SankyoSHT610API.SankyoSHTPositiveReply rep)
        {
            return rep.Data.bBody[0];
        }

        /// <summary>
        /// The command is chosen under the lock but executed outside it, so callers are not blocked
        /// during the command. A SetCurrentCommand call made meanwhile is refused, because
        /// _CommandWaiting stays true until the reply is stored.
        /// </summary>
        public override void Poll()
        {
            if (InPoll == true)
                return;
            
            InPoll = true;

            SankyoSHT610API.SankyoSHTCommand theCommand;
            Boolean bStatusPoll = false;
            SankyoSHT610API.SankyoSHTReply theResponse;

            lock (this.LockObject)
            {
                if (_CommandWaiting)
                {
                    theCommand = this.CurrentCommand;
                }
                else
                {
                    /// Automatically send a sensor read command every second
                    theCommand = new SankyoSHT610API.SankyoSHTCommand();
                    theCommand.bCommandCode = (byte)SankyoSHT610API.SankyoSHTCommandCodes.SANKYO_SHT_COMMAND_DESINFORMA;
                    theCommand.bParameterCode = (byte)SankyoSHT610API.SankyoSHTInformationRequestParamaterCodes.SANKYO_SHT_INF_SENSOR_READ;
                    theCommand.Data.dwSize = 0;

                    bStatusPoll = true;
                }
            }

            // Blocks until the API returns a reply, and a default reply comes back if the call
            // throws.
            theResponse = ((Devices.Interfaces.SHTDispenserInterface)this.Interface).ExecuteCommand(theCommand);

            // A failed status poll keeps the previous sensor byte and leaves LastReply and the
            // waiting flag untouched.
            if(bStatusPoll)
            {
                if (theResponse.replyType == (Byte)SankyoSHT610API.SankyoSHTReplyTypes.SANKYO_SHT_TYPE_POSITIVE)
                    LastSensorRead = GetSensorByte(theResponse.positiveReply);
            }
            else
            {
                lock (this.LockObject)
                {
                    this.LastReply = theResponse;
                    _CommandWaiting = false;
                }
            }

            base.Poll();

            InPoll = false;
        }

        /// <summary>
        /// Carries code, parameter and data together; SetCurrentCommand takes the same three values
        /// as separate arguments.
        /// </summary>
        public class DispenserCommand
        {
            public Byte CommandCode { get; set; }
            public Byte Parameter { get; set; }
            public byte[] Data { get; set; }
        }
    }
}
