/*
 * Keeps a runtime total that carries across process runs, stored as an encoded 8-byte tick count
 * at a fixed offset inside a file in the data directory. Only the process holding the
 * cross-process "_Write" lock updates the file. Every read and write also takes the shared
 * "_Access" lock, and the static members are synchronized on the type. Poll calls UpdateNow once
 * at least 25 seconds of process uptime have passed since the last attempt. UpdateNow adds the
 * uptime elapsed since then to the value on disk and writes it back. CurrentValue computes the
 * same sum without writing.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BRIRONO.Shared.UtilityLib;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Licensing;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
    internal static class TotalRuntime
    {
        /// <summary>
        /// Opened with FileMode.Open everywhere, so the file must already exist or every read and
        /// write fails into the catch blocks.
        /// </summary>
        private static readonly string _path = Globals.GetDataDir() + "sqlite3.dll";
        private static CrossProcessLock _accessLock;
        private static CrossProcessLock _masterLock;
        /// <summary>
        /// Uptime ticks at the last write, or 0 if there has been none. Zero makes the first Poll
        /// write at once and adds the whole uptime so far.
        /// </summary>
        private static long _lastWriteTimeTicks = 0;
        private static Log.SlidingThrottle _logThrottle = new Log.SlidingThrottle(1, 300, LogType.Err | LogType.Warn | LogType.Info);
        /// <summary>
        /// The value this process last wrote. While it is null, reads skip the mismatch check.
        /// </summary>
        private static long? _lastKnownValue = null;

        [MethodImpl(MethodImplOptions.Synchronized)]
        static TotalRuntime()
        {
            _accessLock = CrossProcessLock.Create(typeof(TotalRuntime).FullName + "_Access");
            // Failing to become the writer here is not an error, because UpdateNow retries the
            // lock on each call.
            CheckMasterLock();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private static bool CheckMasterLock()
        {
            if (_masterLock != null)
            {
                return true;
            }

            // Once taken, the lock stays in _masterLock and this class never releases it, so later
            // calls return true at once.
            if (CrossProcessLock.TryEnterLock(typeof(TotalRuntime).FullName + "_Write", out _masterLock))
            {
                return true;
            }

            // Resets the out value so the next call tries again.
            _masterLock = null;
            return false;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void Poll()
        {
            // For example, a last write at 100 s of uptime and a poll at 120 s gives 20 < 25, so
            // it returns. A poll at 126 s goes on to UpdateNow.
            if (_lastWriteTimeTicks != 0 && 25 > TimeSpan.FromTicks(Globals.GetProcUptimeTicks() - _lastWriteTimeTicks).TotalSeconds)
            {
                return;
            }

            UpdateNow();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void UpdateNow()
        {
            if (!CheckMasterLock())
            {
                // A process that is not the writer still moves the timestamp forward, so Poll
                // waits another 25 s before it retries the lock.
                _lastWriteTimeTicks = Globals.GetProcUptimeTicks();
                return;
            }

            _accessLock.Enter();
            try
            {
                long curTicks = Globals.GetProcUptimeTicks();
                var diskValue = ValueFromDisk;
                if (diskValue == null)
                {
                    // Jumps to the catch, which logs and skips the write. _lastWriteTimeTicks
                    // stays unchanged, so the elapsed time is still added on the next success.
                    throw new Exception("Invalid TR");
                }
                // For example, disk holds 3,600 s, the last write was at 100 s of uptime and now
                // is 130 s, so 3,630 s is written.
                long writeValue = diskValue.Value.Ticks + (curTicks - _lastWriteTimeTicks);
                byte[] bytes = BitConverter.GetBytes(writeValue);
                // The encoded bytes go to the same offset that ValueFromDisk reads 54 bytes back
                // from and decodes with D2PdMd5.
                bytes = LicenseServerLib.E2PdMd5(bytes, 20, 20);
                using (var fs = new FileStream(_path, FileMode.Open))
                {
                    fs.Seek(327000, SeekOrigin.Begin);
                    fs.Write(bytes, 0, bytes.Length);
                }
                // Both fields change only after the file write has succeeded.
                _lastKnownValue = writeValue;

                _lastWriteTimeTicks = curTicks;
            }
            catch (Exception)
            {
                Log.Err("Could not update TR", _logThrottle);
            }
            finally
            {
                _accessLock.Exit();
            }
        }

        private static TimeSpan? ValueFromDisk
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Reads take the same cross-process lock as writes, so reads and writes from
                // different processes are serialized.
                _accessLock.Enter();
                try
                {
                    using (var fs = new FileStream(_path, FileMode.Open))
                    {
                        fs.Seek(327000, SeekOrigin.Begin);
                        byte[] bytes = new byte[54];
                        fs.Read(bytes, 0, bytes.Length);
                        bytes = LicenseServerLib.D2PdMd5(bytes);
                        long longVal = BitConverter.ToInt64(bytes, 0);
                        // A stored value that differs from what this process last wrote throws,
                        // and the catch turns that into a null result.
                        if (_lastKnownValue != null && _lastKnownValue != longVal)
                        {
                            throw new Exception("TR mismatch.");
                        }
                        var timeSpan = TimeSpan.FromTicks(longVal);
                        return timeSpan;
                    }
                }
                catch (Exception)
                {
                    Log.Err("Could not load TR", _logThrottle);
                    // Null means an unreadable or inconsistent value. UpdateNow then skips its
                    // write, and CurrentValue returns null.
                    return null;
                }
                finally
                {
                    _accessLock.Exit();
                }
            }
        }

        internal static TimeSpan? CurrentValue
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                long curTicks = Globals.GetProcUptimeTicks();
                var diskValue = ValueFromDisk;
                if (diskValue == null)
                {
                    return null;
                }
                // The same sum as UpdateNow, computed without writing, so repeated reads keep
                // growing with uptime until the next write.
                long writeValue = diskValue.Value.Ticks + (curTicks - _lastWriteTimeTicks);

                return TimeSpan.FromTicks(writeValue);
            }
        }
    }
}
