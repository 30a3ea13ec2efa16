/*
 * Holds one drive's page file size and free space, with display strings in binary GB or MB.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelneRia.Services
{
    public class PageFileInfo
    {
        public string Drive { get; set; } = "";
        public long SizeBytes { get; set; }
        public bool IsSystemDrive { get; set; }
        public long FreeBytes { get; set; }
        public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024, 1);
        public string DisplaySize => SizeGb >= 1 ? $"{SizeGb:0.0} GB" : $"{Math.Round(SizeBytes / 1024.0 / 1024):0} MB";
        /// <summary>
        /// Below 1 TiB free, the GB figure is rounded to a whole number, so 250.6 GiB shows as 251
        /// GB. From 1 TiB up, it keeps one decimal.
        /// </summary>
        public string FreeDisplay => FreeBytes < 1L * 1024 * 1024 * 1024 * 1024
            ? $"{Math.Round(FreeBytes / 1024.0 / 1024 / 1024)} GB"
            : $"{Math.Round(FreeBytes / 1024.0 / 1024 / 1024, 1)} GB";
    }
}
