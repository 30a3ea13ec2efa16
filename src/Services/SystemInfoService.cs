using System.Runtime.InteropServices;

namespace SelneRia.Services
{
    public class SystemInfoResult
    {
        /// <summary>
        /// "未知" and "无电池" are defaults that remain shown when a value could not be read.
        /// </summary>
        public string OsName { get; set; } = "未知";
        public string OsVersion { get; set; } = "";
        public string OsBuild { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Architecture { get; set; } = "";
        public string CpuName { get; set; } = "未知";
        public int CpuCores { get; set; }
        public string Uptime { get; set; } = "";
        /// <summary>
        /// Memory values are already in GB; no conversion is done here.
        /// </summary>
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
        /// Same truncating percentage as DriveOverview; a zero total gives 0.
        /// </summary>
        public int UsagePercent => TotalSize > 0 ? (int)((double)UsedSize / TotalSize * 100.0) : 0;

        /// <summary>
        /// Uses rounded GB values, so used plus free may differ from total by 0.1.
        /// </summary>
        public string Display => $"已用 {UsedGb:0.0} GB / 共 {TotalGb:0.0} GB（{UsagePercent}%）";
    }
}
