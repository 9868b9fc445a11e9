// Stand-in for the Sankyo SHT-610 card dispenser's API and the dispenser itself, which cannot be
// had here. Only the members that the client's dispenser device calls. The dispenser holds a
// stack of cards: initializing refills it, each dispense takes one, a sensor read tells whether
// cards are there and whether the stack runs low, and dispensing from an empty stack is refused.
using System;
using System.Text;

public static class SankyoSHT610API
{
    public enum SankyoSHTResultCodes : uint
    {
        SANKYO_SHT_RC_SUCCESS = 0,
        SANKYO_SHT_RC_NOT_CONNECTED = 1,
    }

    public enum SankyoSHTCommandCodes : byte
    {
        SANKYO_SHT_COMMAND_INITIALIZ = 0x30,
        SANKYO_SHT_COMMAND_DESINFORMA = 0x31,
        SANKYO_SHT_COMMAND_DISPENSE = 0x32,
    }

    public enum SankyoSHTInitializCommandParamterCodes : byte
    {
        SANKYO_SHT_INI_START = 0x30,
    }

    public enum SankyoSHTInformationRequestParamaterCodes : byte
    {
        SANKYO_SHT_INF_SENSOR_READ = 0x30,
    }

    public enum SankyoSHTReplyTypes : byte
    {
        SANKYO_SHT_TYPE_POSITIVE = 0x50,
        SANKYO_SHT_TYPE_NEGATIVE = 0x4E,
    }

    /// <summary>Bits of the sensor byte.</summary>
    [Flags]
    public enum SankyoSHTActiveBits : byte
    {
        /// <summary>Cards are in the stack.</summary>
        ACTV_LESSZ_W1_4 = 0x10,
        /// <summary>The stack is nearly empty.</summary>
        ACTV_LESSZ_W1_2 = 0x20,
        /// <summary>A card is jammed.</summary>
        ACTV_SENS_JMECERR = 0x80,
    }

    public struct SankyoSHTCommandData
    {
        public uint dwSize;
        public IntPtr lpbBody;
    }

    public struct SankyoSHTCommand
    {
        public byte bCommandCode;
        public byte bParameterCode;
        public SankyoSHTCommandData Data;
    }

    public unsafe struct SankyoSHTReplyData
    {
        public uint dwSize;
        public fixed byte bBody[16];
    }

    public struct SankyoSHTPositiveReply
    {
        public byte bCommandCode;
        public byte bParameterCode;
        public SankyoSHTReplyData Data;
    }

    public struct SankyoSHTErrorCode
    {
        public byte bE0;
        public byte bE1;
    }

    public struct SankyoSHTNegativeReply
    {
        public byte bCommandCode;
        public byte bParameterCode;
        public SankyoSHTErrorCode ErrorCode;
    }

    public struct SankyoSHTReply
    {
        public byte replyType;
        public SankyoSHTPositiveReply positiveReply;
        public SankyoSHTNegativeReply negativeReply;
    }

    private const int FullStack = 50, LowStack = 5;
    private const string DeviceName = "SHT610-1";
    private static readonly object Lock = new object();
    private static bool _connected;
    private static int _cards;

    public static uint ConnectDevice(string port, StringBuilder openedDevice)
    {
        lock (Lock)
        {
            _connected = true;
            openedDevice.Clear().Append(DeviceName);
            return (uint)SankyoSHTResultCodes.SANKYO_SHT_RC_SUCCESS;
        }
    }

    public static uint DisconnectDevice(string device)
    {
        lock (Lock)
        {
            if (!_connected || device != DeviceName)
                return (uint)SankyoSHTResultCodes.SANKYO_SHT_RC_NOT_CONNECTED;
            _connected = false;
            return (uint)SankyoSHTResultCodes.SANKYO_SHT_RC_SUCCESS;
        }
    }

    public static uint ExecuteCommand(string device, SankyoSHTCommand command, int timeoutMs, ref SankyoSHTReply reply)
    {
        lock (Lock)
        {
            if (!_connected || device != DeviceName)
                return (uint)SankyoSHTResultCodes.SANKYO_SHT_RC_NOT_CONNECTED;

            switch ((SankyoSHTCommandCodes)command.bCommandCode)
            {
                case SankyoSHTCommandCodes.SANKYO_SHT_COMMAND_INITIALIZ:
                    _cards = FullStack;
                    reply = Positive(command);
                    break;
                case SankyoSHTCommandCodes.SANKYO_SHT_COMMAND_DESINFORMA:
                    byte sensors = 0;
                    if (_cards > 0) sensors |= (byte)SankyoSHTActiveBits.ACTV_LESSZ_W1_4;
                    if (_cards <= LowStack) sensors |= (byte)SankyoSHTActiveBits.ACTV_LESSZ_W1_2;
                    reply = Positive(command, sensors);
                    break;
                case SankyoSHTCommandCodes.SANKYO_SHT_COMMAND_DISPENSE:
                    if (_cards == 0)
                    {
                        reply = Negative(command, 0x31, 0x30); // stack empty
                        break;
                    }
                    _cards--;
                    reply = Positive(command);
                    break;
                default:
                    reply = Negative(command, 0x30, 0x30); // command not known
                    break;
            }
            return (uint)SankyoSHTResultCodes.SANKYO_SHT_RC_SUCCESS;
        }
    }

    private static unsafe SankyoSHTReply Positive(SankyoSHTCommand command, params byte[] body)
    {
        var reply = new SankyoSHTReply { replyType = (byte)SankyoSHTReplyTypes.SANKYO_SHT_TYPE_POSITIVE };
        reply.positiveReply.bCommandCode = command.bCommandCode;
        reply.positiveReply.bParameterCode = command.bParameterCode;
        reply.positiveReply.Data.dwSize = (uint)body.Length;
        for (int i = 0; i < body.Length; i++)
            reply.positiveReply.Data.bBody[i] = body[i];
        return reply;
    }

    private static SankyoSHTReply Negative(SankyoSHTCommand command, byte e0, byte e1)
    {
        var reply = new SankyoSHTReply { replyType = (byte)SankyoSHTReplyTypes.SANKYO_SHT_TYPE_NEGATIVE };
        reply.negativeReply.bCommandCode = command.bCommandCode;
        reply.negativeReply.bParameterCode = command.bParameterCode;
        reply.negativeReply.ErrorCode = new SankyoSHTErrorCode { bE0 = e0, bE1 = e1 };
        return reply;
    }
}
