// Stand-in for the tar-cs library's TarWriter (not served by any registry), compiled into
// DormeRo.Shared beside the tar-cs part that the project carries (TarArchive.cs). Only the members
// that the settings-package code calls: it writes ustar entries and the end-of-archive blocks.
using System;
using System.IO;
using System.Text;

namespace BRIRONO.DormeRo.Client.Platform.Shared.TarCS
{
    internal class TarWriter : IDisposable
    {
        private const int BlockSize = 512;
        private readonly Stream _out;

        public TarWriter(Stream output)
        {
            _out = output;
        }

        /// <summary>Writes an entry whose data the delegate writes, exactly size bytes.</summary>
        public void Write(string name, long size, int userId, int groupId, int mode, DateTime lastModification, WriteDataDelegate writeDelegate)
        {
            WriteHeader(name, size, userId, groupId, mode, lastModification);
            var writer = new DataWriter(_out, size);
            writeDelegate(writer);
            if (writer.Remaining != 0)
                throw new IOException("The entry " + name + " was given fewer bytes than its size.");
            Pad(size);
        }

        /// <summary>Writes an entry with size bytes read from the stream.</summary>
        public void Write(Stream data, long size, string name, int userId, int groupId, int mode, DateTime lastModification)
        {
            Write(name, size, userId, groupId, mode, lastModification, writer =>
            {
                byte[] buffer = new byte[65536];
                int read;
                while (writer.CanWrite && (read = data.Read(buffer, 0, (int)Math.Min(buffer.Length, ((DataWriter)writer).Remaining))) > 0)
                    writer.Write(buffer, read);
            });
        }

        private void WriteHeader(string name, long size, int userId, int groupId, int mode, DateTime lastModification)
        {
            byte[] header = new byte[BlockSize];
            Put(header, 0, 100, Encoding.UTF8.GetBytes(name));
            Put(header, 100, 8, Octal(mode == 0 ? Convert.ToInt32("644", 8) : mode, 7));
            Put(header, 108, 8, Octal(userId, 7));
            Put(header, 116, 8, Octal(groupId, 7));
            Put(header, 124, 12, Octal(size, 11));
            Put(header, 136, 12, Octal((long)(lastModification.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, 11));
            header[156] = (byte)'0';
            Put(header, 257, 6, Encoding.ASCII.GetBytes("ustar\0"));
            Put(header, 263, 2, Encoding.ASCII.GetBytes("00"));
            for (int i = 148; i < 156; i++)
                header[i] = (byte)' ';
            long checksum = 0;
            foreach (byte b in header)
                checksum += b;
            Put(header, 148, 8, Octal(checksum, 6));
            _out.Write(header, 0, BlockSize);
        }

        private static byte[] Octal(long value, int digits)
        {
            return Encoding.ASCII.GetBytes(Convert.ToString(value, 8).PadLeft(digits, '0') + "\0");
        }

        private static void Put(byte[] header, int offset, int length, byte[] value)
        {
            Array.Copy(value, 0, header, offset, Math.Min(length, value.Length));
        }

        private void Pad(long size)
        {
            int rest = (int)(size % BlockSize);
            if (rest != 0)
                _out.Write(new byte[BlockSize - rest], 0, BlockSize - rest);
        }

        public void Dispose()
        {
            _out.Write(new byte[BlockSize * 2], 0, BlockSize * 2);
            _out.Flush();
        }

        private class DataWriter : IArchiveDataWriter
        {
            private readonly Stream _out;

            public DataWriter(Stream output, long size)
            {
                _out = output;
                Remaining = size;
            }

            public long Remaining { get; private set; }

            public bool CanWrite => Remaining > 0;

            public int Write(byte[] buffer, int count)
            {
                int n = (int)Math.Min(count, Remaining);
                _out.Write(buffer, 0, n);
                Remaining -= n;
                return n;
            }
        }
    }
}
