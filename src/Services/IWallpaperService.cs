namespace SelneRia.Services;

public class WallpaperCategory
{
    public string Name { get; set; } = "";
}

public class WallpaperInfo
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Set once the image has been downloaded to this machine.</summary>
    public string LocalPath { get; set; } = "";
}

public interface IWallpaperService
{
    Task<List<WallpaperCategory>> GetCategoriesAsync();
    Task<List<WallpaperInfo>> GetWallpapersAsync(string category);
    Task SetWallpaperAsync(string localPath);
    Task DownloadAndSetAsync(string url, string fileName);
}
