using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces
{
    /// <summary>
    /// Scans through the scanner helper (TwainApp.exe beside the client): "d=" the source named
    /// in the device's openMatch (none: the default source), "o=" the image path, "x=1" when the
    /// device debugs. Exit code 0 means the image was written; the device then gets its data.
    /// </summary>
    internal class TwainDeviceInterface : ImagingDeviceInterface
    {
        internal uint _twainProcPid;

        public TwainDeviceInterface(KioDevice d) : base(d)
        {
        }

        /// <summary>False when a scan is already running.</summary>
        public override bool Acquire()
        {
            lock (Device.LockObject)
            {
                if (Device.IsBusy())
                {
                    return false;
                }
                Device.SetBusy();
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_defaultImagePath));
                File.Delete(_defaultImagePath);
                string args = "\"o=" + _defaultImagePath + "\"" + (Device.Setts.debug ? " x=1" : "");
                if (Device.Setts.openMatch != null)
                {
                    args = "\"d=" + Device.Setts.openMatch + "\" " + args;
                }
                Process proc = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TwainApp.exe"), args) { UseShellExecute = false });
                _twainProcPid = (uint)proc.Id;
                new Thread(() => WaitForScan(proc)) { IsBackground = true }.Start();
                return true;
            }
            catch (Exception)
            {
                Device.ClearBusy();
                throw;
            }
        }

        void WaitForScan(Process proc)
        {
            proc.WaitForExit();
            int exitCode = proc.ExitCode;
            _twainProcPid = 0;
            Device.ClearBusy();
            if (exitCode != 0 || !File.Exists(_defaultImagePath))
            {
                Log.Err("Scan on device " + Device + " failed, scanner helper exit code " + exitCode + '.');
                return;
            }
            SetLastImagePath(_defaultImagePath);
            Device.OnDataRead(null, 0);
        }
    }
}
