namespace SelneRia.Services;

public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string FileName { get; set; } = "";
}

public interface IUpdateService
{
    string CurrentVersion { get; }
    /// <summary>Null when the feed has nothing newer than <see cref="CurrentVersion"/>.</summary>
    Task<UpdateInfo?> CheckForUpdatesAsync();
    /// <summary>Saves the package into saveDir and returns its full path.</summary>
    Task<string> DownloadUpdateAsync(UpdateInfo info, string saveDir);
}
