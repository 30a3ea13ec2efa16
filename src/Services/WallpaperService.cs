using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace SelneRia.Services;

/// <summary>壁纸：从壁纸库读取分类与列表，下载到本机后设为桌面壁纸。</summary>
public class WallpaperService : IWallpaperService
{
    private const int SPI_SETDESKWALLPAPER = 0x0014;
    private const int SPIF_UPDATEINIFILE = 0x01;
    private const int SPIF_SENDCHANGE = 0x02;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fWinIni);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Read at each use so the catalog can be switched (to the stand-in server, for example)
    /// without rebuilding; the address ends with "/" and the catalog's paths are appended to it.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("SELNERIA_WALLPAPER_URL") ?? "https://www.suite.example/selneria/wallpaper/";

    /// <summary>%LocalAppData%\SelneRia\wallpapers: downloaded images are kept here.</summary>
    private static string WallpaperDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneRia", "wallpapers");

    public async Task<List<WallpaperCategory>> GetCategoriesAsync()
        => await _http.GetFromJsonAsync<List<WallpaperCategory>>(BaseUrl + "categories") ?? new();

    /// <summary>
    /// A wallpaper whose file (named by the last segment of its URL, as the page and the rotation
    /// name it) is already in the wallpaper folder gets LocalPath, so it can be set without a download.
    /// </summary>
    public async Task<List<WallpaperInfo>> GetWallpapersAsync(string category)
    {
        var list = await _http.GetFromJsonAsync<List<WallpaperInfo>>(
            BaseUrl + "list?category=" + Uri.EscapeDataString(category)) ?? new();
        foreach (var w in list)
        {
            var local = Path.Combine(WallpaperDir, Path.GetFileName(w.Url));
            w.LocalPath = File.Exists(local) ? local : "";
        }
        return list;
    }

    /// <summary>Sets the desktop wallpaper and saves it to the user profile so it survives sign-out.</summary>
    public Task SetWallpaperAsync(string localPath)
    {
        if (!File.Exists(localPath))
            throw new FileNotFoundException("壁纸文件不存在", localPath);
        var full = Path.GetFullPath(localPath);
        return Task.Run(() =>
        {
            if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, full, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "设置桌面壁纸失败");
        });
    }

    /// <summary>
    /// The file is fully written (overwriting one of the same name) before the wallpaper is set,
    /// so a failure to set it still leaves the download in place.
    /// </summary>
    public async Task DownloadAndSetAsync(string url, string fileName)
    {
        Directory.CreateDirectory(WallpaperDir);
        var path = Path.Combine(WallpaperDir, fileName);
        using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            await using var fs = File.Create(path);
            await resp.Content.CopyToAsync(fs);
        }
        await SetWallpaperAsync(path);
    }
}
