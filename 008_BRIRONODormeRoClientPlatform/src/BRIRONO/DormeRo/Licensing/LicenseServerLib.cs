using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BRIRONO.Shared.UtilityLib.Cryptography;

namespace BRIRONO.DormeRo.Licensing
{
    /// <summary>
    /// The cipher of settings fields, licence-server messages and the run-time counter. The bytes
    /// are masked with a key stream; the padded forms put a random number of random bytes in
    /// front and a checksum behind, so that a damaged or foreign value decodes to null.
    /// </summary>
    internal static class LicenseServerLib
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("DormeRo.Client.Platform/FieldKey");

        /// <summary>Masks the bytes in place; applying it twice gives them back.</summary>
        public static void E(ref byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] ^= (byte)(Key[i % Key.Length] + i * 167);
        }

        public static void D(ref byte[] data)
        {
            E(ref data);
        }

        public static byte[] E2PdCrc32(byte[] data, int minPad, int maxPad)
        {
            return Pad(data, minPad, maxPad, BitConverter.GetBytes(Crc32.Compute(new System.IO.MemoryStream(data))));
        }

        public static byte[] D2PdCrc32(byte[] data)
        {
            return Unpad(data, 4, payload => BitConverter.GetBytes(Crc32.Compute(new System.IO.MemoryStream(payload))));
        }

        public static byte[] E2PdMd5(byte[] data, int minPad, int maxPad)
        {
            return Pad(data, minPad, maxPad, Md5(data));
        }

        public static byte[] D2PdMd5(byte[] data)
        {
            return Unpad(data, 16, Md5);
        }

        public static string E2sPdMd5B64(string text, int minPad, int maxPad)
        {
            return Convert.ToBase64String(E2PdMd5(Encoding.UTF8.GetBytes(text), minPad, maxPad));
        }

        /// <summary>The text, or null when the value is not one of ours or is damaged.</summary>
        public static string D2sPdMd5B64(string text)
        {
            try
            {
                byte[] data = D2PdMd5(Convert.FromBase64String(text));
                return data == null ? null : Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static byte[] Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(data);
        }

        // Layout before masking: pad length (2 bytes), the pad, data length (8 bytes), the data, the
        // checksum; 8 bytes of data with 20 of pad and an MD5 make the 54-byte run-time record.
        // Bytes after the checksum are not part of the value.
        private static byte[] Pad(byte[] data, int minPad, int maxPad, byte[] check)
        {
            var random = new Random();
            int padLength = random.Next(minPad, maxPad + 1);
            byte[] pad = new byte[padLength];
            random.NextBytes(pad);
            byte[] result = BitConverter.GetBytes((ushort)padLength).Concat(pad).Concat(BitConverter.GetBytes((long)data.Length)).Concat(data).Concat(check).ToArray();
            E(ref result);
            return result;
        }

        private static byte[] Unpad(byte[] data, int checkLength, Func<byte[], byte[]> check)
        {
            if (data == null || data.Length < 10 + checkLength)
                return null;
            byte[] plain = (byte[])data.Clone();
            D(ref plain);
            int start = 2 + BitConverter.ToUInt16(plain, 0) + 8;
            if (start > plain.Length - checkLength)
                return null;
            long length = BitConverter.ToInt64(plain, start - 8);
            if (length < 0 || length > plain.Length - start - checkLength)
                return null;
            byte[] payload = plain.Skip(start).Take((int)length).ToArray();
            return check(payload).SequenceEqual(plain.Skip(start + (int)length).Take(checkLength)) ? payload : null;
        }
    }
}
