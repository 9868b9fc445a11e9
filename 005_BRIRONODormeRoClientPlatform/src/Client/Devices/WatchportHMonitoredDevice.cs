/*
 * Monitors a Watchport temperature or temperature/humidity sensor over a 9600-baud serial port and
 * records readings in the shared Status. The constructor clamps the settings, sets a 30-second
 * poll and hands the port to SerialDeviceInterface with OnPortOpened as the open callback. On
 * open, the slew rate is set and the model is identified, which decides whether humidity is read.
 * Each Poll sends one combined command line and parses one reply line per command. It flags
 * MonitorOutOfRange for a reading outside the limits and NoRecoverError on any failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.DeviceSupport;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.Devices;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using BRIRONO.DormeRo.Client.Platform.Client.Devices.Interfaces;

namespace BRIRONO.DormeRo.Client.Platform.Client.Devices 
{

    internal class WatchportHMonitoredDevice : MonitoredDevice
    {

        /// <summary>
        /// Shared by every failed poll, so repeated errors go through one throttle instead of each
        /// being logged.
        /// </summary>
        readonly Shared.Logging.Log.IThrottle pollErrLogThrottle = 
            new Shared.Logging.Log.SimpleThrottle(
                120, 
                LogType.Err
            );

        private WatchportT_H.TempUnit tempUnit { get; set; }
        private double minTemp { get; set; }
        private double maxTemp { get; set; }
        private int minHumid { get; set; }
        private int maxHumid { get; set; }
        private int slewRate { get; set; }
        public int readTimeout { get; set; }
        private SerialPort serialPort { get; set; }
        private bool supportsHumidity { get; set; }

        public WatchportHMonitoredDevice(WatchportT_H devSetts)
            : base(devSetts)
        {
            if (devSetts == null)
            {
                throw new ArgumentNullException("devSetts");
            }

            this.tempUnit = devSetts.tempUnit;
            this.minTemp = devSetts.minTemp;
            this.maxTemp = devSetts.maxTemp;
            // Humidity limits are clamped to 0-100 percent; for example, a configured 120 becomes
            // 100 and -5 becomes 0.
            this.minHumid = Math.Max(0, Math.Min(100, devSetts.minHumid));
            this.maxHumid = Math.Max(0, Math.Min(100, devSetts.maxHumid));
            // Keeps the slew rate within 1..8, so OnPortOpened sends L1 through L8; for example,
            // 12 becomes L8.
            this.slewRate = Math.Min(8, Math.Max(1, devSetts.slewRate));
            // Negative timeouts become 0, and the value is rounded to whole milliseconds for the
            // port's ReadTimeout.
            this.readTimeout = (int)Math.Max(0
                , Math.Round(devSetts.readTimeout.TotalMilliseconds, 0)
            );

            // Temperature limits are clamped again to the unit's range, -40..185 F or -40..85 C;
            // an unknown unit throws before the port is created.
            switch (this.tempUnit)
            {
                case WatchportT_H.TempUnit.Fahrenheit:
                    this.minTemp = Math.Max(-40, Math.Min(185, devSetts.minTemp));
                    this.maxTemp = Math.Max(-40, Math.Min(185, devSetts.maxTemp));
                    break;
                case WatchportT_H.TempUnit.Celsius:
                    this.minTemp = Math.Max(-40, Math.Min(85, devSetts.minTemp));
                    this.maxTemp = Math.Max(-40, Math.Min(85, devSetts.maxTemp));
                    break;
                default:
                    throw new Exception("Unrecognized temperature unit '" + this.tempUnit + "'.");
            }

            this.PollMs = 30000;
            
            // NewLine "\r" matches the terminator that ExecuteCommands appends and the one
            // ReadLine waits for; ReadTimeout limits how long each reply line may take.
            this.serialPort = new SerialPort(devSetts.deviceComPort, 9600,
                Parity.None, 8, StopBits.One
            ) {
                Encoding = System.Text.Encoding.ASCII,
                NewLine = "\r",
                ReadTimeout = this.readTimeout,
                WriteTimeout = 2000
            };

            this.Interface = new SerialDeviceInterface(
                this, this.serialPort, OnPortOpened
            );
            
            StartOnThread();
        }

        private bool OnPortOpened(SerialDeviceInterface serialDevInterface, SerialPort port)
        {
            // Both commands go out on one line, and replies are expected in the same order: OK for
            // the slew rate, then the model name for I.
            var res = this.ExecuteCommands(new string[] { "L" + this.slewRate, "I" });

            // Turning null into an empty array lets the count check report 0 results received.
            if (res == null)
            {
                res = new string[0];
            }

            if (res.Length != 2)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Error while initializing device '{0}' of type '{1}'. "
                        + "2 results expected, {2} results received.",
                        this.Name, this.Setts.deviceTypeName, res.Length
                    )
                );
            }

            if (res[0] != "OK")
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Error while initializing slew rate for device "
                        + "'{0}' of type '{1}'. "
                        + "'OK' result expected, '{2}' result received.",
                        this.Name, this.Setts.deviceTypeName, res[0]
                    )
                );
            }

            // The model reply sets supportsHumidity, which Poll uses to add the H command and
            // expect a second reply; any other model string fails the open.
            if (res[1] == "Watchport/H")
            {
                this.supportsHumidity = true;
            }
            else if (res[1] == "Watchport/T")
            {
                this.supportsHumidity = false;
            }
            else
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Error while detecting humidity support for device "
                        + "'{0}' of type '{1}'. "
                        + "'{2}' result received.",
                        this.Name, this.Setts.deviceTypeName, res[1]
                    )
                );
            }

            return true;
        }

        private string[] ExecuteCommands(params string[] commands)
        {
            if (
                (commands == null)
                || (commands.Length < 1)
            )
            {
                throw new ArgumentException(
                    "'commands' cannot be null or empty.", "commands" 
                );
            }

            // Blank entries are dropped, the rest are trimmed and joined with no separator; for
            // example, {"TC", "H"} is sent as "TCH\r".
            var commandText = string.Join("", 
                commands.Where(sc => { return !string.IsNullOrWhiteSpace(sc); })
                    .Select(sc => { return sc.Trim(); }) 
            )
            + '\r';

            this.serialPort.Write(commandText);
            
            var results = new string[commands.Length];
            // One reply line is read per command, in order; ReadLine throws when ReadTimeout
            // elapses without a full line.
            for (var i = 0; i < commands.Length; i++)
            {
                // NUL characters are removed from each reply before it is parsed.
                results[i] = 
                    (this.serialPort.ReadLine() ?? "").Replace("\0", "");
            }

            return results;
        }

        public override void Poll()
        {
            // Status stays locked for the whole poll, including the catch and the status-change
            // log, and is released in finally.
            Monitor.Enter(Status);
            // Captured before any flag changes so the finally block can log the transition.
            var prevStatusFlag = Status.Status;
            
            try
            {
                // Details are rebuilt on each poll, so readings from an earlier poll do not
                // remain.
                Status.Details.Clear();

                var commands = new List<string>(2);

                // Temperature is always the first command and first reply; humidity, when
                // supported, is second.
                commands.Add((this.tempUnit == WatchportT_H.TempUnit.Celsius) ? "TC" : "TF");

                if (this.supportsHumidity)
                {
                    commands.Add("H");
                }

                var res = ExecuteCommands(commands.ToArray());
                

                if (res.Length != commands.Count)
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Error while polling device '{0}' of type '{1}'. "
                            + "{2} results expected, {3} results received.",
                            this.Name, this.Setts.deviceTypeName, commands.Count, res.Length
                        )
                    );
                }

                if (!string.IsNullOrEmpty(res[0]))
                {
                    // A reply like +72.5F becomes 72.5 before parsing, and the invariant culture
                    // makes the dot the decimal separator.
                    res[0] = res[0].TrimStart('+').TrimEnd('C', 'F');
                }

                double temp;
                if (!double.TryParse(res[0], NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture, out temp))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "Error while reading temperature value for device '{0}' of " 
                                + "type '{1}'. '{2}' result received.",
                            this.Name, this.Setts.deviceTypeName, res[0]
                        )
                    );
                }

                // Shown rounded to two places with the unit; for example, 72.456 becomes 72.46 F.
                Status.Details.Add(
                    "Temperature",
                    Math.Round(temp, 2).ToString() + 
                        ((this.tempUnit == WatchportT_H.TempUnit.Celsius) 
                            ? " C" : " F")
                );

                // OR-ed into the existing flags, so flags already set are kept.
                if ((temp < this.minTemp) || (temp > this.maxTemp))
                {
                    Status.Status |= StatusFlags.MonitorOutOfRange;
                }

                
                if (this.supportsHumidity)
                {

                    if (!string.IsNullOrEmpty(res[1]))
                    {
                        // A reply like 45% becomes 45; a fractional value fails the integer parse
                        // and is handled as an error.
                        res[1] = res[1].TrimEnd('%');
                    }

                    int humid;
                    if (!int.TryParse(res[1], out humid))
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                "Error while reading humidity value for device "
                                    + "'{0}' of type '{1}'. '{2}' result received.",
                                this.Name, this.Setts.deviceTypeName, res[1]
                            )
                        );
                    }

                    Status.Details.Add("Humidity", humid.ToString() + "%");

                    if ((humid < this.minHumid) || (humid > this.maxHumid))
                    {
                        Status.Status |= StatusFlags.MonitorOutOfRange;
                    }
                    
                }
            }
            catch(Exception ex)
            {

                // Any failure lands here, including a serial timeout, a wrong reply count or an
                // unparsable value.
                Log.Err(
                    "Error while polling a Watchport T/H Monitored Device." 
                        + "\r\n\r\n" + ex.ToString(),
                    this.pollErrLogThrottle
                );

                // Readings are replaced with [ERROR] markers; the humidity marker is added only
                // when the model found at open supports humidity.
                Status.Details.Clear();
                Status.Details.Add("Temperature", "[ERROR]");
                
                if (this.supportsHumidity)
                {
                    Status.Details.Add("Humidity", "[ERROR]");
                }

                // Plain assignment, so every other flag is replaced by NoRecoverError.
                Status.Status = StatusFlags.NoRecoverError;

                // Returning here still runs finally, so the change is logged and the lock is
                // released.
                return;
            }
            finally
            {
                // Logs the change from the flags seen on entry to the final ones.
                LogStatusChange(prevStatusFlag, Status.Status);
                Monitor.Exit(Status);
            }
        }

    }

}
