namespace SelneRia.Services;

public class InstalledSoftware
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string InstallDate { get; set; } = "";
    public string UninstallString { get; set; } = "";
    public string QuietUninstallString { get; set; } = "";
    public long EstimatedSize { get; set; }
    public string IconPath { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>Read from the current user's Uninstall key, which any program of the user may write.</summary>
    public bool IsPerUser { get; set; }
}

public class SoftwareUpdate
{
    public string Name { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string NewVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
}

public interface ISoftwareManagerService
{
    Task<List<InstalledSoftware>> GetInstalledSoftwareAsync();
    Task<SoftwareUpdateInfo> CheckUpdatesAsync();
    Task UninstallAsync(string softwareName);
}
