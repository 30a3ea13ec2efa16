/*
 * Backs a wallpaper page: it loads categories once when constructed, fills Wallpapers for a chosen
 * category, and sets or downloads a wallpaper on command, reporting results in StatusText. Setting
 * AutoRotate starts or stops a timer that cycles through a copy of the current Wallpapers, taken
 * when rotation starts. Each tick downloads and applies the next entry through the wallpaper
 * service and reports the outcome in RotateStatus.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class WallpaperViewModel : ObservableObject
{
    private readonly IWallpaperService _wallpaperService;
    private System.Windows.Threading.DispatcherTimer? _rotateTimer;
    private readonly Random _random = new();
    /// <summary>
    /// A snapshot, so loading another category does not change the rotation until it is restarted.
    /// </summary>
    private List<WallpaperInfo> _rotateQueue = new();
    private int _rotateIndex = 0;

    public ObservableCollection<WallpaperInfo> Wallpapers { get; } = new();
    public ObservableCollection<WallpaperCategory> Categories { get; } = new();

    [ObservableProperty] private string _selectedCategory = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = "选择分类浏览壁纸";
    [ObservableProperty] private bool _autoRotate;
    [ObservableProperty] private string _rotateInterval = "5";
    [ObservableProperty] private string _rotateStatus = "自动轮播未开启";

    public WallpaperViewModel(IWallpaperService wallpaperService)
    {
        _wallpaperService = wallpaperService;
        // Started without awaiting; failures surface only through StatusText.
        _ = LoadCategoriesAsync();
    }

    /// <summary>
    /// The generated setter calls this only when the value actually changes.
    /// </summary>
    partial void OnAutoRotateChanged(bool value)
    {
        if (value)
            StartAutoRotate();
        else
            StopAutoRotate();
    }

    private void StartAutoRotate()
    {
        _rotateQueue.Clear();
        _rotateQueue.AddRange(Wallpapers);

        if (_rotateQueue.Count == 0)
        {
            // Setting this re-enters OnAutoRotateChanged and runs StopAutoRotate, whose status
            // text the next line then replaces.
            AutoRotate = false;
            RotateStatus = "当前分类没有壁纸，请先选择分类";
            return;
        }

        // 随机开始
        _rotateIndex = _random.Next(_rotateQueue.Count);

        // Text that does not parse, or a value of zero or less, falls back to 5 minutes; 2.5 gives
        // a tick every 2 minutes 30 seconds.
        var minutes = double.TryParse(RotateInterval, out var m) && m > 0 ? m : 5;
        _rotateTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(minutes)
        };
        // The first change happens one full interval after starting, not right away.
        _rotateTimer.Tick += async (_, _) => await RotateNextAsync();
        _rotateTimer.Start();

        RotateStatus = $"自动轮播已开启，每 {minutes:0.#} 分钟切换（随机）";
    }

    private void StopAutoRotate()
    {
        _rotateTimer?.Stop();
        _rotateTimer = null;
        RotateStatus = "自动轮播已停止";
    }

    private async Task RotateNextAsync()
    {
        if (_rotateQueue.Count == 0) return;

        // The modulo wraps the index: with 3 wallpapers and a start of 2, ticks pick 2, 0, 1, 2.
        var wallpaper = _rotateQueue[_rotateIndex % _rotateQueue.Count];
        _rotateIndex++;

        try
        {
            // The file name is the last path segment of the URL.
            var fileName = Path.GetFileName(wallpaper.Url);
            await _wallpaperService.DownloadAndSetAsync(wallpaper.Url, fileName);
            RotateStatus = $"已自动切换为：{wallpaper.Name}";
        }
        catch (Exception ex)
        {
            // Errors are caught here so the timer keeps running after a failed tick.
            RotateStatus = $"自动切换失败: {ex.Message}";
        }
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            var cats = await _wallpaperService.GetCategoriesAsync();
            Categories.Clear();
            foreach (var cat in cats)
                Categories.Add(cat);
        }
        catch (Exception ex)
        {
            StatusText = "加载分类失败: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadWallpapersAsync(string category)
    {
        IsLoading = true;
        StatusText = "正在加载壁纸...";
        try
        {
            // A null category is passed on as an empty string.
            var wallpapers = await _wallpaperService.GetWallpapersAsync(category ?? "");
            Wallpapers.Clear();
            foreach (var w in wallpapers)
                Wallpapers.Add(w);
            StatusText = $"共 {wallpapers.Count} 张壁纸";
        }
        catch (Exception ex)
        {
            StatusText = $"加载失败: {ex.Message}";
        }
        finally
        {
            // Reset in finally so the loading indicator clears after a failure too.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SetWallpaperAsync(WallpaperInfo wallpaper)
    {
        // Wallpapers without a local file are ignored with no status change.
        if (wallpaper == null || string.IsNullOrEmpty(wallpaper.LocalPath)) return;

        try
        {
            await _wallpaperService.SetWallpaperAsync(wallpaper.LocalPath);
            StatusText = $"已设置壁纸: {wallpaper.Name}";
        }
        catch (Exception ex)
        {
            StatusText = $"设置失败: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DownloadAndSetAsync((string url, string fileName) data)
    {
        try
        {
            await _wallpaperService.DownloadAndSetAsync(data.url, data.fileName);
            StatusText = "壁纸设置成功";
        }
        catch (Exception ex)
        {
            StatusText = $"设置失败: {ex.Message}";
            // Rethrows after setting the status, so the command still sees the failure.
            throw;
        }
    }
}
