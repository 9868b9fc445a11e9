/*
 * Base for device transports built around a FileStream with one outstanding asynchronous read.
 * ReadAsync drops any earlier read task and starts a new read into the unfilled tail of _readBuf,
 * and IOWaitHandle exposes that task's wait handle. OnDataRead takes the byte count from the
 * finished task and passes the filled bytes to the owning device. Subclasses without a stream
 * override IsOpen, Open, ReadAsync and IOWaitHandle.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    abstract class KioDeviceInterface
    {
        public static object _openDeviceLockObj = new object();

        public FileStream _fs;

        public Task<int> _ioTask;

        public int _deviceChanged;

        protected byte[] _readBuf = new byte[1024];

        protected int _lenReadBufLeft = 1024;

        public KioDevice Device { get; private set; }

        public string DevicePath { get; protected set; }

        public virtual bool IsWriting { get; protected set; }

        public KioDeviceInterface(KioDevice d)
        {
            Device = d;
        }

        public virtual bool IsOpen
        {
            get
            {
                // Open means a stream exists and its handle is neither closed nor invalid.
                return _fs != null && !_fs.SafeFileHandle.IsClosed && !_fs.SafeFileHandle.IsInvalid;
            }
        }

        public virtual WaitHandle IOWaitHandle
        {
            get
            {
                // Depends on _ioTask having been set by ReadAsync.
                return ((IAsyncResult)_ioTask).AsyncWaitHandle;
            }
        }

        public virtual bool Open()
        {
            return false;
        }

        /// <summary>
        /// Exceptions from stopping I/O or closing the stream are swallowed, so Close can be called
        /// repeatedly; _fs is set to null only when its handle was still usable.
        /// </summary>
        public virtual void Close()
        {
            try
            {
                StopIO();

                if (_fs != null && !_fs.SafeFileHandle.IsClosed && !_fs.SafeFileHandle.IsInvalid)
                {
                    _fs.Close();
                    _fs = null;
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual bool ReadAsync()
        {
            try
            {
                StopIO();
                // The offset skips the part already used: with _lenReadBufLeft at 1024 the read
                // starts at 0 and may fill the whole buffer. Any failure, including a null _fs,
                // closes the interface and returns false.
                _ioTask = _fs.ReadAsync(_readBuf, _readBuf.Length - _lenReadBufLeft, _lenReadBufLeft);
            }
            catch (Exception)
            {
                Close();
                return false;
            }
            return true;
        }

        public virtual void StopIO()
        {
            if (_ioTask == null)
                return;

            try
            {
                // Task.Dispose throws if the task has not finished; that exception is ignored and
                // the reference is dropped either way.
                _ioTask.Dispose();
            }
            catch (Exception)
            {
            }

            _ioTask = null;
        }

        public virtual void OnDataRead()
        {
            // Result blocks until the read completes; a count of zero, the end of the stream,
            // forwards nothing.
            int bytesRead = _ioTask.Result;

            if (bytesRead > 0)
            {
                Device.OnDataRead(_readBuf, bytesRead);
            }
        }

        public virtual void OnDataWritten()
        {
        }

        public virtual void Poll()
        {
        }
    }
}
