using System.IO;
using System.Text;

namespace BRIRONO.Shared.UtilityLib.Cryptography
{
    /// <summary>CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).</summary>
    public static class Crc32
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>The CRC of the text's UTF-8 bytes.</summary>
        public static int Compute(string text)
        {
            return Compute(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        public static int Compute(Stream stream)
        {
            uint crc = 0xFFFFFFFF;
            int b;
            while ((b = stream.ReadByte()) >= 0)
                crc = Table[(crc ^ (uint)b) & 0xFF] ^ (crc >> 8);
            return unchecked((int)~crc);
        }
    }
}
