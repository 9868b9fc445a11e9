/*
 * Defines named keyboard block values on a FauxEnum base with a UInt64 value. Each definition
 * holds a distinct power of two, from 1 for Ctrl up to 2^39 for BrowserNav. Every entry therefore
 * owns one bit, and a 64-bit mask can carry any set of them at once.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared.UserInput.Keyboard
{
    class KeyBlock : FauxEnum<UInt64>
    {
        #region Definitions

        /// <summary>
        /// Bit 0; combined with Alt (bit 1), a mask reads 1 | 2 = 3.
        /// </summary>
        public static readonly KeyBlock Ctrl = KeyBlock.FromBase<KeyBlock>(1);
        public static readonly KeyBlock Alt = KeyBlock.FromBase<KeyBlock>(2);
        public static readonly KeyBlock ArrowDown = KeyBlock.FromBase<KeyBlock>(4);
        public static readonly KeyBlock ArrowLeft = KeyBlock.FromBase<KeyBlock>(8);
        public static readonly KeyBlock ArrowRight = KeyBlock.FromBase<KeyBlock>(16);
        public static readonly KeyBlock ArrowUp = KeyBlock.FromBase<KeyBlock>(32);
        public static readonly KeyBlock Del = KeyBlock.FromBase<KeyBlock>(64);
        public static readonly KeyBlock End = KeyBlock.FromBase<KeyBlock>(128);
        public static readonly KeyBlock Esc = KeyBlock.FromBase<KeyBlock>(256);
        public static readonly KeyBlock F1 = KeyBlock.FromBase<KeyBlock>(512);
        public static readonly KeyBlock F2 = KeyBlock.FromBase<KeyBlock>(1024);
        public static readonly KeyBlock F3 = KeyBlock.FromBase<KeyBlock>(2048);
        public static readonly KeyBlock F4 = KeyBlock.FromBase<KeyBlock>(4096);
        public static readonly KeyBlock F5 = KeyBlock.FromBase<KeyBlock>(8192);
        public static readonly KeyBlock F6 = KeyBlock.FromBase<KeyBlock>(16384);
        public static readonly KeyBlock F7 = KeyBlock.FromBase<KeyBlock>(32768);
        public static readonly KeyBlock F8 = KeyBlock.FromBase<KeyBlock>(65536);
        public static readonly KeyBlock F9 = KeyBlock.FromBase<KeyBlock>(131072);
        public static readonly KeyBlock F10 = KeyBlock.FromBase<KeyBlock>(262144);
        public static readonly KeyBlock F11 = KeyBlock.FromBase<KeyBlock>(524288);
        public static readonly KeyBlock F12 = KeyBlock.FromBase<KeyBlock>(1048576);
        /// <summary>
        /// Home through BrowserKeys continue the run, taking bits 21 to 30.
        /// </summary>
        public static readonly KeyBlock Home = KeyBlock.FromBase<KeyBlock>(2097152);
        public static readonly KeyBlock Ins = KeyBlock.FromBase<KeyBlock>(4194304);
        public static readonly KeyBlock Menu = KeyBlock.FromBase<KeyBlock>(8388608);
        public static readonly KeyBlock PageDown = KeyBlock.FromBase<KeyBlock>(16777216);
        public static readonly KeyBlock PageUp = KeyBlock.FromBase<KeyBlock>(33554432);
        public static readonly KeyBlock Pause = KeyBlock.FromBase<KeyBlock>(67108864);
        public static readonly KeyBlock PrintScr = KeyBlock.FromBase<KeyBlock>(134217728);
        public static readonly KeyBlock Win = KeyBlock.FromBase<KeyBlock>(268435456);
        public static readonly KeyBlock Tab = KeyBlock.FromBase<KeyBlock>(536870912);
        public static readonly KeyBlock BrowserKeys = KeyBlock.FromBase<KeyBlock>(1073741824);
        /// <summary>
        /// From here the values exceed Int32's range (2^31 = 2147483648 and beyond), which is why
        /// the value type is UInt64.
        /// </summary>
        public static readonly KeyBlock MediaKeys = KeyBlock.FromBase<KeyBlock>(2147483648);
        public static readonly KeyBlock AppKeys = KeyBlock.FromBase<KeyBlock>(4294967296);
        /// <summary>
        /// Combinations such as CtrlCVX, AltF4, CtrlAltDel and AltTab get bits of their own,
        /// separate from those of their single keys: setting Ctrl (1) does not set CtrlAltDel's bit
        /// (2^36 = 68719476736).
        /// </summary>
        public static readonly KeyBlock CtrlCVX = KeyBlock.FromBase<KeyBlock>(8589934592);
        public static readonly KeyBlock AltGr = KeyBlock.FromBase<KeyBlock>(17179869184);
        public static readonly KeyBlock AltF4 = KeyBlock.FromBase<KeyBlock>(34359738368);
        public static readonly KeyBlock CtrlAltDel = KeyBlock.FromBase<KeyBlock>(68719476736);
        public static readonly KeyBlock AltTab = KeyBlock.FromBase<KeyBlock>(137438953472);
        public static readonly KeyBlock CtrlA = KeyBlock.FromBase<KeyBlock>(274877906944);
        /// <summary>
        /// The highest defined bit is 39, leaving bits 40 to 63 unused by these definitions.
        /// </summary>
        public static readonly KeyBlock BrowserNav = KeyBlock.FromBase<KeyBlock>(549755813888);

        #endregion // Definitions

        /// <summary>
        /// Leaves the value to whatever FauxEnum's parameterless constructor sets.
        /// </summary>
        public KeyBlock() { }
        /// <summary>
        /// Any UInt64 can be wrapped here, including a combination of several definitions' bits or
        /// bits no definition uses.
        /// </summary>
        public KeyBlock(UInt64 value) : base(value) { }
    }
}
