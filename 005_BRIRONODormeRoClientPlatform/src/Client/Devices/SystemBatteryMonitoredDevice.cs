/*
 * Reports the machine's own battery as a device status, read from Windows Forms'
 * SystemInformation.PowerStatus on each poll. Every poll rebuilds the status details, sets the
 * flags from the charge level and the configured threshold, and logs any change from the previous
 * flags. The threshold and the charging option come from the settings passed to the constructor.
 */
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;
using BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System;
using System.Windows.Forms;
using SystemLog = BRIRONO.DormeRo.Client.Platform.Shared.Logging.Log;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices
{
    /// <summary>
    /// The is pseudo-device simulates the presence of the internal Machine Status class to monitor the battery level.
    /// </summary>
    class SystemBatteryMonitoredDevice : MonitoredDevice
    {
        /// <summary>
        /// Passed to the error log call in Poll's catch block.
        /// </summary>
        readonly SystemLog.IThrottle pollErrLogThrottle = new SystemLog.SimpleThrottle(120, LogType.Err);

        public SystemBatteryMonitoredDevice(SystemBatteryMonitor devSetts) : base(devSetts)
        {
            // This check runs after the base constructor, which has already received devSetts.
            if (devSetts == null) throw new ArgumentNullException("devSetts");

            this.observeMinWhileCharging = devSetts.observeMinWhileCharging;
            // Clamped to 0 to 100, so -5 becomes 0 and 150 becomes 100; a value of 0 turns off the
            // low-battery check in Poll.
            this.minBatteryThreshold = Math.Min(Math.Max(devSetts.minBatteryThreshold, 0), 100);
            this.PollMs = 30 * 1000; // 30 seconds
            this.Interface = new SimpleDeviceInterface(this);
            StartOnThread();
        }

        public override void Poll()
        {
            // Locking Status keeps other readers from seeing the details half rebuilt; the finally
            // block logs the change on every exit, including the early returns.
            lock (this.Status)
            {
                StatusFlags prevStatus = this.Status.Status;

                try {
                    PowerStatus pwrStatus = SystemInformation.PowerStatus;

                    this.Status.Details.Clear();

                    if (pwrStatus.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery))
                    {
                        this.Status.Details.Add("Battery State", "Not Present");
                        this.Status.Status = StatusFlags.Ok;
                        return;
                    }

                    // BatteryLifePercent is a fraction, so 0.456 becomes 45.6 and rounds to 46.
                    int batPct = (int) Math.Round(pwrStatus.BatteryLifePercent * 100, 0);

                    bool isCharging = pwrStatus.BatteryChargeStatus.HasFlag(BatteryChargeStatus.Charging);

                    // && binds tighter than ||, so the flags clear when charging is ignored and
                    // the battery is charging, when the threshold is 0, or when the level is above
                    // the threshold. With a threshold of 20, a discharging battery at 20 is
                    // MonitorOutOfRange and at 21 it is not.
                    if(isCharging && !this.observeMinWhileCharging || this.minBatteryThreshold <= 0 || batPct > this.minBatteryThreshold)
                        this.Status.Status = (StatusFlags)0;
                    else
                        this.Status.Status = StatusFlags.MonitorOutOfRange;

                    this.Status.Details.Add("Battery State", isCharging ? "Charging" : "Discharging");
                    this.Status.Details.Add("Battery Life Percent", batPct.ToString() + "%");
                    this.Status.Details.Add("Battery Time Remaining", TimeSpan.FromSeconds(pwrStatus.BatteryLifeRemaining).ToString());
                }
                catch (Exception ex)
                {
                    // Any failure reading the power state yields NoRecoverError with a single
                    // error detail.
                    SystemLog.Err("Error while polling a System Battery Monitored Device.\r\n\r\n" + ex.ToString(), pollErrLogThrottle);
                    this.Status.Details.Clear();
                    this.Status.Details.Add("Battery State", "[ERROR]");
                    this.Status.Status = StatusFlags.NoRecoverError;
                    return;
                }
                finally
                {
                    this.LogStatusChange(prevStatus, this.Status.Status);
                }
            }
        }


        private bool observeMinWhileCharging { get; set; }
        private int minBatteryThreshold { get; set; }
    }
}
