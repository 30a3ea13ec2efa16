using System.IO;

namespace SelneRia.Services
{
    public class SpaceTarget
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Path { get; set; } = "";
        public long SizeBytes { get; set; }
        public CleanMode Mode { get; set; }
        public bool IsSelected { get; set; } = true;

        public double SizeMb => Math.Round(SizeBytes / 1024.0 / 1024, 1);
        public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024, 1);
        /// <summary>
        /// The GB check uses the rounded value, so 1020 MB rounds to 1.0 GB and shows as "1.0 GB".
        /// </summary>
        public string DisplaySize => SizeGb >= 1 ? $"{SizeGb:0.0} GB" : $"{SizeMb:0} MB";
    }

    /// <summary>How a SpaceTarget is cleaned: a cache's contents, or a leftover folder as a whole.</summary>
    public enum CleanMode
    {
        Contents,
        WholeFolder
    }

    public class DirUsage
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public long SizeBytes { get; set; }
        public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024, 1);
        public string DisplaySize => SizeGb >= 1 ? $"{SizeGb:0.0} GB" : $"{Math.Round(SizeBytes / 1024.0 / 1024):0} MB";
    }

    public class DriveOverview
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public long TotalSize { get; set; }
        public long FreeSpace { get; set; }
        /// <summary>
        /// Negative if FreeSpace exceeds TotalSize; nothing here prevents that.
        /// </summary>
        public long UsedSize => TotalSize - FreeSpace;
        public double TotalGb => Math.Round(TotalSize / 1024.0 / 1024 / 1024, 1);
        public double FreeGb => Math.Round(FreeSpace / 1024.0 / 1024 / 1024, 1);
        public double UsedGb => Math.Round(UsedSize / 1024.0 / 1024 / 1024, 1);
        /// <summary>
        /// Truncates rather than rounds: 99.9% shows as 99. A zero total gives 0, which avoids
        /// dividing by zero.
        /// </summary>
        public int UsagePercent => TotalSize > 0 ? (int)((double)UsedSize / TotalSize * 100.0) : 0;
        public string Format { get; set; } = "";
    }

    public class LargeFileInfo
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public long SizeBytes { get; set; }
        public double SizeMb => Math.Round(SizeBytes / 1024.0 / 1024, 1);
        public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024, 1);
        public string DisplaySize => SizeGb >= 1 ? $"{SizeGb:0.0} GB" : $"{SizeMb:0} MB";
    }

    public class OrganizeResult
    {
        public string Status { get; set; } = "";
        public int Moved { get; set; }
        public long MovedBytes { get; set; }
        public List<OrganizeItem> Items { get; set; } = new();
    }

    public class OrganizeItem
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
    }

    public class DuplicateGroup
    {
        public int Id { get; set; }
        public long SizeBytes { get; set; }
        public List<string> Files { get; set; } = new();
        /// <summary>
        /// Under 1 MiB the size shows in whole KB, for example 512000 bytes gives "500 KB"; larger
        /// sizes show in MB with one decimal place.
        /// </summary>
        public string DisplaySize => SizeBytes < 1024 * 1024 ? $"{SizeBytes / 1024.0:0} KB" : $"{SizeBytes / 1024.0 / 1024:0.0} MB";
        /// <summary>
        /// Count is set separately and is not kept in step with Files.Count.
        /// </summary>
        public int Count { get; set; }
        public string MembersPreview => string.Join("  |  ", Files);
    }
}
