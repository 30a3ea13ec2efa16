namespace SelneRia.Services;

public enum CleanTargetType
{
    TempFiles,
    RecycleBin,
    WindowsUpdate,
    RecentFiles,
    BrowserCache,
    ThumbnailCache,
    SystemLogs
}

public class CleanTarget
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public CleanTargetType Type { get; set; }
    public bool IsSelected { get; set; } = true;
    public string DisplaySize => Size >= 1024L * 1024 * 1024 ? $"{Size / 1024.0 / 1024 / 1024:0.00} GB" : $"{Size / 1024.0 / 1024:0.0} MB";
}

public interface ISystemCleanService
{
    Task<List<CleanTarget>> ScanAsync();
    Task<long> CleanAsync(List<CleanTarget> targets, IProgress<double> progress, bool keepRecentFiles = false);
}
