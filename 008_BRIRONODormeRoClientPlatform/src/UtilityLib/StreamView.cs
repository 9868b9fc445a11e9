using System;
using System.IO;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// A read-only, seekable window of a given length on another stream, starting at an offset.
    /// </summary>
    public class StreamView : Stream
    {
        private readonly Stream _source;
        private readonly long _offset;
        private readonly long _length;
        private readonly bool _closeSource;
        private long _position;

        public StreamView(Stream source, long offset, long length, bool closeSource = false)
        {
            _source = source;
            _offset = offset;
            _length = length;
            _closeSource = closeSource;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get { return _position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long left = _length - _position;
            if (left <= 0) return 0;
            if (count > left) count = (int)left;
            _source.Seek(_offset + _position, SeekOrigin.Begin);
            int read = _source.Read(buffer, offset, count);
            _position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _position + offset : _length + offset;
            if (target < 0) throw new IOException("Seek before the start of the view.");
            _position = target;
            return _position;
        }

        public override void Flush() { }

        public override void SetLength(long value) { throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _closeSource) _source.Dispose();
            base.Dispose(disposing);
        }
    }
}
