// Stand-in for the RF IDeas pcProx card-reader SDK, which cannot be had here. Only the members
// the client's RFIdeasDevice calls. It behaves as a reader with factory settings and no card on
// it: connecting works (1), each read reports no card (0 bits), and nothing is ever read.
namespace RFIDeas_pcProxAPI
{
    public static class pcProxDLLAPI
    {
        static bool _connected;

        public static ushort usbConnect() { _connected = true; return 1; }

        public static ushort comConnectPort(ushort port) { _connected = port > 0; return (ushort)(_connected ? 1 : 0); }

        public static short USBDisconnect() { _connected = false; return 1; }

        public static short ComDisconnect() { _connected = false; return 1; }

        /// <summary>0, or 1 after a call made while no reader was connected.</summary>
        public static int GetLastLibErr() { return _connected ? 0 : 1; }

        /// <summary>Bits of the card on the reader: none.</summary>
        public static int getActiveID(short bufSize) { return 0; }

        public static byte getActiveID_byte(short index) { return 0; }

        public static int getIDBitCnts_iIDBitCnt() { return 26; }

        public static int getCfgFlags_bStripFac() { return 0; }

        public static int getCfgFlags_bSndFac() { return 1; }
    }
}
