using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using BRIRONO.Shared.UtilityLib.HttpPostHelper;
using static BRIRONO.DormeRo.Client.Platform.Shared.KioSettings.KioWareServer.Heartbeats;
using Newtonsoft.Json;
using BRIRONO.DormeRo.Client.Platform.Shared;
using BRIRONO.DormeRo.Client.Platform.Shared.Logging;
using System.Diagnostics;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
    /// <summary>
    /// Builds the heartbeat report posted to the server: one HB element holding system and process
    /// counters, fixed-drive free space, configured WMI queries and, when set, monitored device
    /// status.
    /// </summary>
    internal sealed class HeartbeatTask : XmlServerTaskBase<bool>
    {
        /// <summary>
        /// One throttle per drive name, shared across all heartbeats, so a drive that keeps failing
        /// logs at most once an hour instead of on every heartbeat.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Log.IThrottle> _FailedDriveThrottles =
            new ConcurrentDictionary<string, Log.IThrottle>();

        protected override ServerFunctions ServerProc => ServerFunctions.Heartbeat;

        public List<MonitoredDeviceData> MonitoredDevices { get; set; }

        protected override void PrepareData(HttpPostHelper postHelper)
        {
            var doc = PrepareBaseXml();

            var heartbeat = new XElement("HB");

            var procs = Utils.GetCurrentProcessTree(true);

            TimeSpan processorIdle, processorKernel, processorUser;
            OS_Win.GetSystemTimes(out processorIdle, out processorKernel, out processorUser);
            // Kernel time as returned includes idle time, so idle is subtracted to leave busy
            // kernel time; CPU_kernel and CPU_avg both depend on this.
            processorKernel = processorKernel - processorIdle;

            heartbeat.SetAttributeValue("CPU_idle", ((Int64)Math.Round(processorIdle.TotalSeconds, 0)).ToString());
            heartbeat.SetAttributeValue("CPU_kernel", ((Int64)Math.Round(processorKernel.TotalSeconds, 0)).ToString());
            heartbeat.SetAttributeValue("CPU_user", ((Int64)Math.Round(processorUser.TotalSeconds, 0)).ToString());
            // Share of non-idle time since boot, rounded to two decimals before scaling. Example:
            // user 30s, kernel 20s, idle 50s gives 50/100 = 0.50, sent as "50".
            heartbeat.SetAttributeValue("CPU_avg", (Math.Round((double)(processorUser.Ticks + processorKernel.Ticks) / (double)(processorIdle.Ticks + processorKernel.Ticks + processorUser.Ticks), 2) * 100).ToString());

            // Each process-level counter is summed over the whole current process tree, not just
            // this process.
            heartbeat.SetAttributeValue("GDI_objects", procs.Sum(sumproc => OS_Win.GetGDIObjectCount(sumproc)).ToString());
            heartbeat.SetAttributeValue("USER_objects", procs.Sum(sumproc => OS_Win.GetUserObjectCount(sumproc)).ToString());
            heartbeat.SetAttributeValue("handle_count", procs.Sum(sumproc => sumproc.HandleCount).ToString());

            Int64 registryAllowed, registryUsed;
            OS_Win.GetSystemRegistryQuota(out registryAllowed, out registryUsed);
            heartbeat.SetAttributeValue("registry_used", registryUsed.ToString());
            heartbeat.SetAttributeValue("registry_allowed", registryAllowed.ToString());

            var memoryStatus = OS_Win.GlobalMemoryStatus();
            heartbeat.SetAttributeValue("memory_load", memoryStatus.dwMemoryLoad.ToString());
            heartbeat.SetAttributeValue("memory_used", (memoryStatus.ullTotalPhys - memoryStatus.ullAvailPhys).ToString());
            heartbeat.SetAttributeValue("memory_total", memoryStatus.ullTotalPhys.ToString());
            heartbeat.SetAttributeValue("ws_current", procs.Sum(sumproc => sumproc.WorkingSet64).ToString());
            heartbeat.SetAttributeValue("ws_peak", procs.Sum(sumproc => sumproc.PeakWorkingSet64).ToString());
            heartbeat.SetAttributeValue("virt_used", (memoryStatus.ullTotalVirtual - memoryStatus.ullAvailVirtual).ToString());
            heartbeat.SetAttributeValue("virt_total", memoryStatus.ullTotalVirtual.ToString());
            heartbeat.SetAttributeValue("swap_sys_used", (memoryStatus.ullTotalPageFile - memoryStatus.ullAvailPageFile).ToString());
            heartbeat.SetAttributeValue("swap_sys_total", memoryStatus.ullTotalPageFile.ToString());
            heartbeat.SetAttributeValue("swap_kio_used", procs.Sum(sumproc => sumproc.PagedMemorySize64).ToString());
            heartbeat.SetAttributeValue("swap_kio_peak", procs.Sum(sumproc => sumproc.PeakPagedMemorySize64).ToString());
            // Collects one IO_COUNTERS per process in the tree so the four totals below can be
            // summed from the same snapshot.
            var iocounters = procs.Aggregate(
                new List<OS_Win.IO_COUNTERS>(),
                (lst, proc) =>
                    {
                        lst.Add(OS_Win.GetProcessIoCounters(proc));
                        return lst;
                    },
                lst => lst.ToArray());
            // The counters are cast to decimal before summing, so a total over several processes
            // cannot overflow the counter type.
            heartbeat.SetAttributeValue("io_reads", iocounters.Sum(sumioc => (decimal)sumioc.ReadOperationCount).ToString());
            heartbeat.SetAttributeValue("io_read_bytes", iocounters.Sum(sumioc => (decimal)sumioc.ReadTransferCount).ToString());
            heartbeat.SetAttributeValue("io_writes", iocounters.Sum(sumioc => (decimal)sumioc.WriteOperationCount).ToString());
            heartbeat.SetAttributeValue("io_write_bytes", iocounters.Sum(sumioc => (decimal)sumioc.WriteTransferCount).ToString());

            // Negated offset, so zones east of UTC give a negative bias. Example: UTC+2 gives
            // "-120".
            heartbeat.SetAttributeValue("time_zone_bias", (-TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes).ToString());
            heartbeat.SetAttributeValue("time_zone_name", TimeZoneInfo.Local.Id);

            int pages;
            int errorPages;
            DateTime lastPage;
            string lastPageUrl = Globals.RuntimeStats.GetLastPage(out pages, out lastPage);
            string lastErrorUrl = Globals.RuntimeStats.GetLastErrorPage(out errorPages);

            heartbeat.SetAttributeValue("pages", pages.ToString());
            heartbeat.SetAttributeValue("error_pages", errorPages.ToString());
            heartbeat.SetAttributeValue("restrict_pages", Globals.RuntimeStats.blockedPageCount.ToString());
            heartbeat.SetAttributeValue("print_pages", Globals.RuntimeStats.printCount.ToString());
            heartbeat.SetAttributeValue("script_errors", Globals.RuntimeStats.scriptErrorCount.ToString());
            // Sent as raw DateTime ticks, not seconds.
            heartbeat.SetAttributeValue("last_page_time", lastPage.Ticks.ToString());
            heartbeat.SetAttributeValue("last_page_URL", lastPageUrl);
            heartbeat.SetAttributeValue("last_error_URL", lastErrorUrl);
            heartbeat.SetAttributeValue("active_time", (Globals.RuntimeStats.GetActiveMs() / 1000).ToString());

            // The monitor error fields are always sent as "0".
            heartbeat.SetAttributeValue("monitor_init_errors", "0");
            heartbeat.SetAttributeValue("monitor_send_errors", "0");
            heartbeat.SetAttributeValue("monitor_read_errors", "0");
            heartbeat.SetAttributeValue("monitor_serial_errors", "0");
            heartbeat.SetAttributeValue("monitor_last_error_time", "0");
            heartbeat.SetAttributeValue("computer_name", Environment.MachineName);
            heartbeat.SetAttributeValue("vol_serial", OS_Win.GetVolumeSerialNumber('C').ToString());

            {
                var totalRuntime = Globals.GetTotalRuntime();
                // Sends -1 when no total runtime is available, so the server can tell "unknown"
                // apart from zero.
                heartbeat.SetAttributeValue("total_runtime", (totalRuntime == null ? -1L : (Int64)Math.Round(totalRuntime.Value.TotalSeconds, 0)).ToString());
            }

            heartbeat.SetAttributeValue("up_time", (Globals.GetProcUptimeSec()).ToString());

            heartbeat.SetAttributeValue("client_version", Utils.ToVersionCode(new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion)).ToString());

            heartbeat.SetAttributeValue("internet_conn", OS_Win.GetHeartbeatInternetConnValue());

            // Reads .Value directly, so an unset heartbeat interval throws here and no heartbeat
            // is sent.
            heartbeat.SetAttributeValue("heartbeat_interval", Math.Round(Settings.heartbeats.heartbeatInterval.Value.TotalMinutes, 0).ToString());

            {
                var drives = new XElement("DRV");
                foreach (var drive in DriveInfo.GetDrives())
                {
                    string driveName = null;
                    try
                    {
                        // The name is set before the type check, so a failure while reading the
                        // drive can still be logged under its name.
                        driveName = drive.Name.TrimEnd('\\');
                        if (drive.DriveType != DriveType.Fixed)
                            continue;

                        var dr = new XElement("D");
                        dr.SetAttributeValue("l", driveName);
                        // Reading free space can throw, for example on a drive that is not ready.
                        // The drive is then left out and the error is logged through the throttle.
                        dr.SetAttributeValue("f", ((UInt64)drive.AvailableFreeSpace).ToString());

                        drives.Add(dr);
                    }
                    catch (Exception err)
                    {
                        // A drive whose name could not be read has no throttle key, so its error
                        // is dropped without logging.
                        if (string.IsNullOrEmpty(driveName)) continue;

                        var throttle = _FailedDriveThrottles.GetOrAdd(driveName,
                                                                      dn => new Log.ManualThrottle(1, LogType.Err));
                        Log.Err(string.Format("Failed to get heartbeat info for drive '{0}'.\r\n\r\n{1}", driveName, err),
                                LogCategory.NoUrgent, throttle);
                    }
                }
                heartbeat.Add(drives);
            }

            {
                var wmiitems = new XElement("WMI");
                // Each WMI item has its own try block, so one bad query logs a warning and leaves
                // the other items in the report.
                foreach (var wmiinfo in Settings.heartbeats.wmiItems)
                {
                    try
                    {
                        var item = new XElement("I");
                        item.SetAttributeValue("c", wmiinfo.className);
                        item.SetAttributeValue("p", wmiinfo.propertyName);
                        var wmiobjs = GetWMIValues(wmiinfo);
                        // The value is "[null]" when nothing matched, plain text for one simple
                        // value, and JSON otherwise. This covers several rows, several properties
                        // (each row becomes a name/value dictionary) and complex values.
                        if (wmiobjs == null || wmiobjs.Length == 0)
                            item.SetAttributeValue("v", "[null]");
                        else if (wmiobjs.Length == 1 && Utils.IsSimpleType(wmiobjs[0].GetType()))
                            item.SetAttributeValue("v", wmiobjs[0].ToString());
                        else
                            item.SetAttributeValue("v", JsonConvert.SerializeObject(wmiobjs, Newtonsoft.Json.Formatting.None));
                        wmiitems.Add(item);
                    }
                    catch (Exception err)
                    {
                        string className, propertyName;
                        if (wmiinfo != null)
                        {
                            className = wmiinfo.className;
                            propertyName = wmiinfo.propertyName;
                        }
                        else
                        {
                            // The item itself can be null, and "NULL" keeps the warning readable
                            // in that case.
                            className = propertyName = "NULL";
                        }
                        Log.Warn(
                            string.Format(
                                "Error while processing WMI item for heartbeat.\r\nClass: {0}\r\nProperty: {1}\r\n\r\n{2}",
                                className, propertyName, err), LogCategory.NoUrgent);
                    }
                }
                heartbeat.Add(wmiitems);
            }

            // The MD element is added only when there are devices, unlike DRV and WMI, which are
            // always present even when empty.
            if (MonitoredDevices != null && MonitoredDevices.Count > 0)
            {
                var devices = new XElement("MD");
                foreach (var device in MonitoredDevices)
                {
                    var deviceel = new XElement("DV");
                    deviceel.SetAttributeValue("n", device.Name);
                    if (!string.IsNullOrWhiteSpace(device.Type))
                        deviceel.SetAttributeValue("t", device.Type);
                    deviceel.SetAttributeValue("s", (int)device.Status.Status);
                    // Each status detail becomes an NV child with a name and value.
                    if (device.Status.Details != null && device.Status.Details.Count > 0)
                    {
                        foreach (string detailname in device.Status.Details.Keys)
                        {
                            var detail = new XElement("NV");
                            detail.SetAttributeValue("n", detailname);
                            detail.SetAttributeValue("v", device.Status.Details[detailname]);
                            deviceel.Add(detail);
                        }
                    }
                    devices.Add(deviceel);
                }
                heartbeat.Add(devices);
            }

            doc.Root.Add(heartbeat);

            postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
        }

        /// <summary>
        /// Splits className as "namespace.class=value" into parts. Example: "A.B=C" gives "A" for
        /// the FROM clause, "B" as the filter name and "C" as the filter value. The filter is kept
        /// only when "=" is not the first character after the dot.
        /// </summary>
        private object[] GetWMIValues(WmiItem wmiitem)
        {
            var className = wmiitem.className;
            var propertyName = wmiitem.propertyName;

            var index = className.IndexOf('.');
            string nameSpace;
            string FilterName;
            string FilterValue;
            if (index < 0)
            {
                // With no dot, the whole string is used as the query's class.
                nameSpace = className;
                FilterValue = null;
                FilterName = null;
            }
            else
            {
                nameSpace = className.Substring(0, index);
                className = className.Substring(index + 1);
                index = className.IndexOf('=');
                if (index > 0)
                {
                    FilterName = className.Substring(0, index);
                    FilterValue = className.Substring(index + 1);
                }
                else
                {
                    FilterValue = null;
                    FilterName = null;
                }
            }

            return GetWMIValues(nameSpace, propertyName, FilterName, FilterValue);
        }

        /// <summary>
        /// PropToGet can be a comma-separated list. Blank entries are dropped, and the rest are
        /// joined into the SELECT list.
        /// </summary>
        private object[] GetWMIValues(string ClassName, string PropToGet, string FilterName, string FilterValue)
        {
            var TheScope = new ManagementScope();

            var PropsToGet = new List<string>(PropToGet.Split(','));

            // Walks backwards so that RemoveAt does not shift the entries still to be visited.
            for (var i = PropsToGet.Count - 1; i >= 0; i--)
            {
                var propName = PropsToGet[i] = PropsToGet[i].Trim();

                if (string.IsNullOrWhiteSpace(propName))
                    PropsToGet.RemoveAt(i);
            }

            var strQuery = "SELECT " + string.Join(", ", PropsToGet) + " FROM " + ClassName;

            if (!string.IsNullOrEmpty(FilterName) && !string.IsNullOrEmpty(FilterValue))
                strQuery += string.Format(" WHERE {0} = {1}", FilterName, FilterValue);

            var TheQuery = new ObjectQuery(strQuery);

            var TheSearcher = new ManagementObjectSearcher(TheScope, TheQuery);
            var Collection = TheSearcher.Get();

            if (Collection.Count == 0) return new object[0];

            var Values = new List<object>();
            foreach (ManagementObject Current in Collection)
            {
                if (PropsToGet.Count > 1)
                {
                    var current = new Dictionary<string, object>();
                    foreach (var prop in PropsToGet)
                    {
                        current[prop] = Current[prop];
                    }
                    Values.Add(current);
                }
                else
                    Values.Add(Current[PropsToGet.Count == 1 ? PropsToGet[0] : PropToGet]);
            }

            return Values.ToArray();
        }

        /// <summary>
        /// A heartbeat succeeds exactly when the server call succeeds.
        /// </summary>
        protected override ServerTaskResult<bool> ProcessResult(KWSMWCommResult result)
        {
            return new ServerTaskResult<bool>(result.Success, result.Exception, result.Success);
        }

        public class MonitoredDeviceData
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public DeviceSupport.KioDeviceStatus Status { get; set; }
        }
    }
}
