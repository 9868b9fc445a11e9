using System.Text;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>z-base-32: base 32 with the human-oriented alphabet, no padding.</summary>
    public static class ZBase32Encoder
    {
        private const string Alphabet = "ybndrfg8ejkmcpqxot1uwisza345h769";

        public static string Encode(byte[] data)
        {
            var result = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    result.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
                result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return result.ToString();
        }
    }
}
