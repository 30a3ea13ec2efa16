/*
 * Builds a SystemInfoResult from the environment, the registry, the native memory-status call, WMI
 * queries and the boot-performance event log. GetSystemInfoAsync does all of this on a background
 * thread. It starts from values the environment always supplies, then fills each remaining part
 * inside its own try block. Query is the single helper for every WMI read, and ReadMemoryStatus is
 * shared through the internal struct. DiskInfo and SystemInfoResult only hold results, and their
 * defaults are what remains when a part is missing.
 */
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.InteropServices;

namespace SelneRia.Services
{
    /// <summary>
    /// The defaults set here stay in place whenever the matching read in GetSystemInfoAsync fails
    /// or finds nothing.
    /// </summary>
    public class SystemInfoResult
    {
        public string OsName { get; set; } = "未知";
        public string OsVersion { get; set; } = "";
        public string OsBuild { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Architecture { get; set; } = "";
        public string CpuName { get; set; } = "未知";
        public int CpuCores { get; set; }
        public string Uptime { get; set; } = "";
        public double MemoryTotalGb { get; set; }
        public double MemoryAvailableGb { get; set; }
        public string VideoCard { get; set; } = "未知";
        public string Motherboard { get; set; } = "未知";
        public string Bios { get; set; } = "未知";
        public string Battery { get; set; } = "无电池";
        public string Screen { get; set; } = "未知";
        public string BootDuration { get; set; } = "未知";
        public List<DiskInfo> Drives { get; set; } = new();
    }

    public class DiskInfo
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public string Format { get; set; } = "";
        public long TotalSize { get; set; }
        public long FreeSpace { get; set; }
        public long UsedSize => TotalSize - FreeSpace;
        public double TotalGb => Math.Round(TotalSize / 1024.0 / 1024 / 1024, 1);
        public double FreeGb => Math.Round(FreeSpace / 1024.0 / 1024 / 1024, 1);
        public double UsedGb => Math.Round(UsedSize / 1024.0 / 1024 / 1024, 1);
        /// <summary>
        /// The percentage is truncated, not rounded, so 60.9% used gives 60. A zero TotalSize gives
        /// 0.
        /// </summary>
        public int UsagePercent => TotalSize > 0 ? (int)((double)UsedSize / TotalSize * 100.0) : 0;

        public string Display => $"已用 {UsedGb:0.0} GB / 共 {TotalGb:0.0} GB（{UsagePercent}%）";
    }

    /// <summary>
    /// Reads the system overview. Each part is read on its own, so a part that cannot be read
    /// (missing registry value, WMI class or event log access) keeps its default and the rest is
    /// still filled.
    /// </summary>
    public class SystemInfoService : ISystemInfoService
    {
        /// <summary>Native MEMORYSTATUSEX layout; also used by SystemMonitorService.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            /// <summary>
            /// ullTotalPhys and ullAvailPhys are physical memory in bytes, and they are the only
            /// fields this class reads.
            /// </summary>
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// SetLastError makes the Win32 error code available through Marshal.GetLastWin32Error
        /// after a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// dwLength must hold the struct size before the call. If the call fails the fields stay 0.
        /// </summary>
        internal static MEMORYSTATUSEX ReadMemoryStatus()
        {
            // Marshal.SizeOf gives the native size: two uints and seven ulongs make 64 bytes,
            // which is the value the API expects in dwLength.
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref status);
            return status;
        }

        public Task<SystemInfoResult> GetSystemInfoAsync() => Task.Run(() =>
        {
            var r = new SystemInfoResult
            {
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
                Architecture = RuntimeInformation.OSArchitecture.ToString(),
                CpuCores = Environment.ProcessorCount
            };

            // TickCount64 counts milliseconds since boot. For example, 90,061,000 ms is 1 day, 1
            // hour and 1 minute, shown as 1 天 1 小时 1 分钟. The day part is dropped when it is zero.
            var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
            r.Uptime = (up.Days > 0 ? $"{up.Days} 天 " : "") + $"{up.Hours} 小时 {up.Minutes} 分钟";

            // Windows 11 still reports "Windows 10" in ProductName; build 22000 and later is
            // Windows 11.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    // An absent CurrentBuild becomes an empty string, so the build-number test
                    // fails and ProductName is kept unchanged.
                    var build = key.GetValue("CurrentBuild") as string ?? "";
                    var name = key.GetValue("ProductName") as string;
                    if (!string.IsNullOrEmpty(name))
                        r.OsName = int.TryParse(build, out var b) && b >= 22000 ? name.Replace("Windows 10", "Windows 11") : name;
                    // ReleaseId is the fallback when DisplayVersion is missing.
                    r.OsVersion = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string ?? "";
                    // UBR is a DWORD read as int. Build 22631 with UBR 3447 gives 22631.3447;
                    // without UBR, only the build is shown.
                    r.OsBuild = key.GetValue("UBR") is int ubr ? $"{build}.{ubr}" : build;
                }
            }
            catch { }

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                // Only processor key 0 is read. A blank or whitespace value keeps the default.
                if (key?.GetValue("ProcessorNameString") is string cpu && cpu.Trim() != "")
                    r.CpuName = cpu.Trim();
            }
            catch { }

            try
            {
                var mem = ReadMemoryStatus();
                // Converts bytes to GiB, so 17,179,869,184 bytes gives 16.0. If the native call
                // failed, both memory figures stay 0.
                r.MemoryTotalGb = mem.ullTotalPhys / 1024.0 / 1024 / 1024;
                r.MemoryAvailableGb = mem.ullAvailPhys / 1024.0 / 1024 / 1024;
            }
            catch { }

            try
            {
                var cards = Query("SELECT Name, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController");
                // Several adapters are joined with " / ", and adapters with an empty name are
                // dropped.
                var names = cards.Select(c => (c["Name"] as string)?.Trim()).Where(n => !string.IsNullOrEmpty(n)).ToList();
                if (names.Count > 0) r.VideoCard = string.Join(" / ", names);
                // Adapters that report a null resolution are skipped. Values of 2560, 1440 and 144
                // give "2560 x 1440 @ 144 Hz", and a null refresh rate drops the "@" part.
                var screens = cards.Where(c => c["CurrentHorizontalResolution"] != null && c["CurrentVerticalResolution"] != null)
                    .Select(c => $"{c["CurrentHorizontalResolution"]} x {c["CurrentVerticalResolution"]}"
                                 + (c["CurrentRefreshRate"] != null ? $" @ {c["CurrentRefreshRate"]} Hz" : ""))
                    .ToList();
                if (screens.Count > 0) r.Screen = string.Join(" / ", screens);
            }
            catch { }

            try
            {
                // Only the first baseboard row is used. With no row, both parts interpolate as
                // empty, the trimmed text is empty, and the default stays.
                var board = Query("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
                var text = $"{board?["Manufacturer"]} {board?["Product"]}".Trim();
                if (text != "") r.Motherboard = text;
            }
            catch { }

            try
            {
                var bios = Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
                if (bios != null)
                {
                    var text = $"{bios["Manufacturer"]} {bios["SMBIOSBIOSVersion"]}".Trim();
                    // ReleaseDate is a WMI datetime such as "20230512000000.000000+000"; its first
                    // eight digits are the date.
                    if (bios["ReleaseDate"] is string date && date.Length >= 8)
                        text += $"（{date[..4]}-{date.Substring(4, 2)}-{date.Substring(6, 2)}）";
                    if (text != "") r.Bios = text;
                }
            }
            catch { }

            // BatteryStatus 2 means on mains power and 6 to 9 mean charging.
            try
            {
                // A machine with no battery returns no rows, so the default 无电池 stays.
                var battery = Query("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery").FirstOrDefault();
                if (battery != null)
                {
                    // A null status becomes 0 and adds no suffix. A charge of 85 with status 7
                    // gives 剩余 85%（充电中）.
                    var status = Convert.ToInt32(battery["BatteryStatus"] ?? 0);
                    r.Battery = $"剩余 {battery["EstimatedChargeRemaining"]}%"
                                + (status >= 6 && status <= 9 ? "（充电中）" : status == 2 ? "（已接通电源）" : "");
                }
            }
            catch { }

            // Event 100 is written after each boot with BootDuration in milliseconds; the newest
            // one is read.
            try
            {
                // The XPath filter keeps only event 100, and ReverseDirection makes ReadEvent
                // return the newest match first.
                var query = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational", PathType.LogName, "*[System[EventID=100]]")
                {
                    ReverseDirection = true
                };
                using var reader = new EventLogReader(query);
                // ReadEvent gives null when the log holds no matching event, which leaves the
                // default.
                using var evt = reader.ReadEvent() as EventLogRecord;
                if (evt != null)
                {
                    // The selector asks for the BootDuration field alone, so index 0 of the
                    // returned values is that field.
                    using var selector = new EventLogPropertySelector(new[] { "Event/EventData/Data[@Name='BootDuration']" });
                    var ms = Convert.ToInt64(evt.GetPropertyValues(selector)[0]);
                    // Milliseconds become whole seconds, so 23,456 ms gives 约 23 秒.
                    r.BootDuration = $"约 {Math.Round(ms / 1000.0)} 秒";
                }
            }
            catch { }

            try
            {
                // Only ready fixed drives are listed, because a drive that is not ready throws
                // when its size or format is read. Removable and network drives are left out.
                r.Drives = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                    .Select(d => new DiskInfo
                    {
                        Name = d.Name,
                        Label = d.VolumeLabel,
                        Format = d.DriveFormat,
                        TotalSize = d.TotalSize,
                        FreeSpace = d.TotalFreeSpace
                    }).ToList();
            }
            catch { }

            return r;
        });

        /// <summary>
        /// The rows are copied into a list before the searcher is disposed, so callers can index
        /// them afterwards.
        /// </summary>
        private static List<ManagementBaseObject> Query(string wql)
        {
            using var searcher = new ManagementObjectSearcher(wql);
            return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }
    }
}
