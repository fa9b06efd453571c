/*
 * Collects host health readings through WMI, the registry and the service controller inside one
 * background task. Each section (CPU, memory and uptime, fixed disks, pending reboot, services)
 * runs through Try, so a failure in one adds a message to errors while the rest still run. All
 * sections append to the same CheckResult, and the collected messages are joined into its Error at
 * the end, so one result can carry both items and an error. The services section runs only when
 * the check lists service names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CyriRo.Checks
{
    internal static class SystemCheck
    {
        public static Task<CheckResult> Run(CheckDef c)
        {
            return Task.Run(() =>
            {
                var res = new CheckResult { CheckId = c.Id };
                var errors = new List<string>();

                // ---- CPU --------------------------------------------
                Try(errors, "CPU", () =>
                {
                    // LoadPercentage is read per processor and averaged: two processors at 30 and
                    // 50 give 40. Values that are not a ushort, such as null, are skipped, and if
                    // none remain no CPU item is added.
                    double total = 0;
                    int n = 0;
                    using (var s = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor"))
                        foreach (var o in s.Get())
                            using (o)
                            {
                                var v = o["LoadPercentage"];
                                if (v is ushort p) { total += p; n++; }
                            }
                    if (n > 0)
                        res.Items.Add(SensorItem.Number("cpu_pct", "CPU", total / n, "%", 85, 95, "above"));
                });

                // ---- memory + uptime ---------------------------------
                Try(errors, "RAM/uptime", () =>
                {
                    using (var s = new ManagementObjectSearcher(
                        "SELECT FreePhysicalMemory, TotalVisibleMemorySize, LastBootUpTime FROM Win32_OperatingSystem"))
                        foreach (var o in s.Get())
                            using (o)
                            {
                                // Both values are in kilobytes, so dividing by 1048576 gives
                                // gigabytes: 16777216 KB total is 16.0 GB, and with 4194304 KB
                                // free the used share is 75 percent.
                                double total = Convert.ToDouble(o["TotalVisibleMemorySize"]);
                                double free = Convert.ToDouble(o["FreePhysicalMemory"]);
                                // A zero total would divide by zero, so no memory item is added
                                // then.
                                if (total > 0)
                                {
                                    double usedPct = (total - free) * 100.0 / total;
                                    res.Items.Add(SensorItem.Number("mem_used_pct", "RAM مصرفی", usedPct, "%", 90, 97, "above",
                                        new { total_gb = Math.Round(total / 1048576.0, 1), free_gb = Math.Round(free / 1048576.0, 1) }));
                                }
                                string boot = o["LastBootUpTime"] as string;
                                if (boot != null)
                                {
                                    // LastBootUpTime is a WMI datetime string; the converter turns
                                    // it into local time before it is subtracted from now.
                                    var uptime = DateTime.Now - ManagementDateTimeConverter.ToDateTime(boot);
                                    // No thresholds here: "it was rebooted" is not a fault by itself.
                                    res.Items.Add(SensorItem.Number("uptime_days", "روشن بودن", uptime.TotalDays, "روز"));
                                }
                            }
                });

                // ---- logical disks -----------------------------------
                Try(errors, "disk", () =>
                {
                    using (var s = new ManagementObjectSearcher(
                        "SELECT DeviceID, VolumeName, FreeSpace, Size FROM Win32_LogicalDisk WHERE DriveType = 3"))
                        foreach (var o in s.Get())
                            using (o)
                            {
                                // Size and FreeSpace are bytes and may be null; a disk without a
                                // positive size is skipped rather than divided by zero.
                                double size = Convert.ToDouble(o["Size"] ?? 0);
                                if (size <= 0) continue;
                                double free = Convert.ToDouble(o["FreeSpace"] ?? 0);
                                // "C:" becomes "C", giving the id disk_free_c.
                                string drive = (o["DeviceID"]?.ToString() ?? "").TrimEnd(':');
                                // A 200 GB disk with 50 GB free gives 25 percent, passed with the
                                // values 15 and 7 and the direction "below".
                                double freePct = free * 100.0 / size;
                                res.Items.Add(SensorItem.Number("disk_free_" + drive.ToLowerInvariant(),
                                    "فضای آزاد درایو " + drive, freePct, "%", 15, 7, "below",
                                    new { free_gb = Math.Round(free / 1073741824.0, 1), size_gb = Math.Round(size / 1073741824.0, 1),
                                          volume = o["VolumeName"]?.ToString() }));
                            }
                });

                // ---- pending reboot ----------------------------------
                Try(errors, "reboot", () =>
                {
                    // The 64-bit view is opened explicitly so that a 32-bit process reads the real
                    // keys instead of the redirected WOW6432Node copies.
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        // Only the existence of each key matters; no values are read.
                        bool cbs, wu;
                        using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) cbs = k != null;
                        using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) wu = k != null;
                        bool pending = cbs || wu;
                        res.Items.Add(SensorItem.StatusOf("pending_reboot", "ری‌استارت معلق",
                            pending ? "warn" : "ok",
                            pending ? "بعد از آپدیت منتظر ری‌استارت است" : "ندارد",
                            new { cbs, windows_update = wu }));
                    }
                });

                // ---- services ----------------------------------------
                var wanted = c.ParamList("services");
                // With no names listed, the section is skipped entirely, so neither service items
                // nor a services error appear.
                if (wanted.Count > 0)
                    Try(errors, "services", () =>
                    {
                        // All services are fetched once and searched for each wanted name; the
                        // finally disposes every ServiceController, matched or not, after the
                        // loop.
                        var all = ServiceController.GetServices();
                        try
                        {
                        foreach (string name in wanted)
                        {
                            // ServiceName is tried before DisplayName, both ignoring case, so
                            // either form in the list finds the service; a name matching neither
                            // gives a crit not-found item.
                            var sc = all.FirstOrDefault(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase))
                                  ?? all.FirstOrDefault(s => s.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase));
                            string id = Keys.Slug("svc_", name, 64);
                            if (sc == null)
                                res.Items.Add(SensorItem.StatusOf(id, "سرویس " + name, "crit", "روی این سرور پیدا نشد"));
                            else
                            {
                                // Any state other than Running, such as StartPending or Paused, is
                                // crit and shows the enum name as the message.
                                bool up = sc.Status == ServiceControllerStatus.Running;
                                res.Items.Add(SensorItem.StatusOf(id, "سرویس " + sc.DisplayName,
                                    up ? "ok" : "crit",
                                    up ? "در حال اجرا" : sc.Status.ToString(),
                                    new { service = sc.ServiceName }));
                            }
                        }
                        }
                        finally
                        {
                            foreach (var s in all) s.Dispose();
                        }
                    });

                // Messages are joined in section order, e.g. "CPU: …; disk: …".
                if (errors.Count > 0) res.Error = string.Join("; ", errors);
                return res;
            });
        }

        /// <summary>
        /// Runs one section and turns any exception into a part-prefixed message; items the section
        /// added before throwing stay in the result.
        /// </summary>
        private static void Try(List<string> errors, string part, Action a)
        {
            try { a(); }
            catch (Exception ex) { errors.Add(part + ": " + ex.Message); }
        }
    }
}
