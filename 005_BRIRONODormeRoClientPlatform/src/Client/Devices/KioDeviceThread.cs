using System;
using System.Threading;

using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    /// <summary>
    /// The polling thread of one device. It opens the device interface (retrying every PollMs up
    /// to MaxOpenRetries failures in a row; 0 or less retries forever), hands finished reads to
    /// the interface, and polls the device every PollMs or at once after PollNow.
    /// </summary>
    class KioDeviceThread
    {
        readonly KioDevice _device;
        readonly Thread _thread;
        readonly AutoResetEvent _pollNow = new AutoResetEvent(false);

        public KioDeviceThread(KioDevice device)
        {
            _device = device;
            _thread = new Thread(Run) { IsBackground = true, Name = "Device " + device.Name };
        }

        public void Start() { _thread.Start(); }

        public void PollNow() { _pollNow.Set(); }

        void Run()
        {
            KioDeviceInterface iface = _device.Interface;
            int failedOpens = 0;
            while (true)
            {
                if (!iface.IsOpen)
                {
                    try
                    {
                        if (iface.Open() && iface.ReadAsync())
                        {
                            failedOpens = 0;
                            _device.IsInitialized = true;
                            _device.OnDeviceOpened();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Err("Could not open device " + _device + ".  " + ex.Message);
                    }
                    if (!iface.IsOpen)
                    {
                        if (++failedOpens == _device.MaxOpenRetries)
                        {
                            Log.Err("Device " + _device + " did not open after " + failedOpens + " tries; giving up.");
                            return;
                        }
                        _pollNow.WaitOne(Math.Max(_device.PollMs, 1000));
                        continue;
                    }
                }

                int signalled = WaitHandle.WaitAny(new WaitHandle[] { iface.IOWaitHandle, _pollNow }, _device.PollMs > 0 ? _device.PollMs : Timeout.Infinite);
                try
                {
                    if (Interlocked.Exchange(ref iface._deviceChanged, 0) == 1)
                    {
                        // Plugged or unplugged: reopen, so a device that came back is read again.
                        iface.Close();
                        continue;
                    }
                    if (signalled == 0)
                    {
                        iface.OnDataRead();
                        iface.ReadAsync();
                    }
                    else
                    {
                        lock (_device.LockObject)
                            _device.Poll();
                    }
                }
                catch (Exception ex)
                {
                    Log.Err("Device " + _device + " failed.  " + ex.Message);
                    iface.Close();
                }
            }
        }
    }
}
