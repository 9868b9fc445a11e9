// Stand-in for the tar-cs library's TarReader (not served by any registry), compiled into
// DormeRo.Shared. Only the members that the settings-package code calls. After MoveNext the
// stream stands at the first byte of the entry's data.
using System;
using System.IO;
using System.Text;

namespace BRIRONO.DormeRo.Client.Platform.Shared.TarCS
{
    internal class TarReader
    {
        private const int BlockSize = 512;
        private readonly Stream _in;
        private long _toNextHeader;

        public TarReader(Stream input)
        {
            _in = input;
        }

        public EntryInfo FileInfo { get; private set; }

        public class EntryInfo
        {
            public string FileName { get; internal set; }
            public long SizeInBytes { get; internal set; }
        }

        /// <summary>Goes to the next entry, past what is left of the current one; false at the end.</summary>
        public bool MoveNext(bool skipData)
        {
            Skip(_toNextHeader);
            _toNextHeader = 0;

            byte[] header = ReadExactly(BlockSize);
            if (header == null || Array.TrueForAll(header, b => b == 0))
            {
                FileInfo = null;
                return false;
            }

            long checksum = 0;
            for (int i = 0; i < BlockSize; i++)
                checksum += (i >= 148 && i < 156) ? ' ' : header[i];
            if (checksum != ParseOctal(header, 148, 8))
                throw new InvalidDataException("Not a tar header: bad checksum.");

            long size = ParseOctal(header, 124, 12);
            FileInfo = new EntryInfo { FileName = Text(header, 0, 100), SizeInBytes = size };
            _toNextHeader = (size + BlockSize - 1) / BlockSize * BlockSize;
            return true;
        }

        /// <summary>Copies the current entry's data to the stream.</summary>
        public void Read(Stream destination)
        {
            long left = FileInfo.SizeInBytes;
            byte[] buffer = new byte[65536];
            while (left > 0)
            {
                int read = _in.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0)
                    throw new EndOfStreamException("The tar entry is cut short.");
                destination.Write(buffer, 0, read);
                left -= read;
                _toNextHeader -= read;
            }
        }

        private void Skip(long count)
        {
            if (count <= 0)
                return;
            if (_in.CanSeek)
            {
                _in.Seek(count, SeekOrigin.Current);
                return;
            }
            byte[] buffer = new byte[BlockSize];
            while (count > 0)
            {
                int read = _in.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0)
                    return;
                count -= read;
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = _in.Read(buffer, done, count - done);
                if (read <= 0)
                    return null;
                done += read;
            }
            return buffer;
        }

        private static string Text(byte[] header, int offset, int length)
        {
            int end = Array.IndexOf(header, (byte)0, offset, length);
            return Encoding.UTF8.GetString(header, offset, (end < 0 ? offset + length : end) - offset);
        }

        private static long ParseOctal(byte[] header, int offset, int length)
        {
            string text = Encoding.ASCII.GetString(header, offset, length).Trim(' ', '\0');
            return text.Length == 0 ? 0 : Convert.ToInt64(text, 8);
        }
    }
}
