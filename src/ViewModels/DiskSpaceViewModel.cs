/*
 * Backs a disk-space page that lists drives, finds deletable AI-tool caches and leftover AppData
 * folders, ranks the largest directories on a chosen drive, and shows page-file details. Each scan
 * command sets its own busy flag, clears its collection, awaits the injected space service and
 * refills the collection. The command then writes a status string, and the busy flag is reset in a
 * finally block. The two clean commands delete only the rows the user has ticked and confirmed,
 * then drop those rows from the list. One cancel command cancels whichever token sources exist.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class DiskSpaceViewModel : ObservableObject
{
    /// <summary>
    /// Used for cache and orphan scanning, cleaning, directory ranking and page-file lookup.
    /// </summary>
    private readonly IDiskSpaceService _spaceService;
    /// <summary>
    /// Used only to list drives.
    /// </summary>
    private readonly IDiskToolService _diskToolService;
    /// <summary>
    /// The cache scan's source; the orphan scan has its own, so CancelScan stops both when both run.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Each scan creates a new source and overwrites the previous one, so CancelScan reaches only
    /// the latest run of each kind.
    /// </summary>
    private CancellationTokenSource? _orphanCts;
    private CancellationTokenSource? _dirCts;

    /// <summary>
    /// Filled once from the constructor through LoadDrivesAsync.
    /// </summary>
    public ObservableCollection<DriveOverview> Drives { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isCleaning;

    [ObservableProperty]
    private bool _isAnalyzing;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _selectedDrive = @"C:\";

    /// <summary>
    /// Rows from the AI cache scan; each row's IsSelected decides what CleanAsync deletes.
    /// </summary>
    public ObservableCollection<SpaceTarget> AiTargets { get; } = new();
    public ObservableCollection<DirUsage> DirUsages { get; } = new();

    [ObservableProperty]
    private string _cleanResult = "";

    /// <summary>
    /// Recomputed on every read from the ticked rows, and raised explicitly after a scan and after
    /// a clean. Totals of 1 GiB or more show one decimal in GB, for example 1,610,612,736 bytes
    /// gives "1.5 GB"; smaller totals show whole MB, for example 524,288,000 bytes gives "500 MB".
    /// </summary>
    public string SelectedCleanSize
    {
        get
        {
            var total = AiTargets.Where(t => t.IsSelected).Sum(t => t.SizeBytes);
            return total >= 1024L * 1024 * 1024
                ? $"{Math.Round(total / 1024.0 / 1024 / 1024, 1)} GB"
                : $"{Math.Round(total / 1024.0 / 1024)} MB";
        }
    }

    // 遗孤数据
    public ObservableCollection<SpaceTarget> OrphanTargets { get; } = new();

    [ObservableProperty]
    private bool _isScanningOrphan;

    [ObservableProperty]
    private string _orphanStatus = "";

    // pagefile
    public ObservableCollection<PageFileInfo> PageFiles { get; } = new();

    [ObservableProperty]
    private string _pageFileInfo = "";

    public DiskSpaceViewModel(IDiskSpaceService spaceService, IDiskToolService diskToolService)
    {
        _spaceService = spaceService;
        _diskToolService = diskToolService;
        // Both loads are started without awaiting; each catches its own exceptions and reports
        // them through a status property.
        _ = LoadDrivesAsync();
        _ = LoadPageFilesAsync();
    }

    private async Task LoadDrivesAsync()
    {
        try
        {
            var drives = await _diskToolService.GetDriveOverviewAsync();
            Drives.Clear();
            foreach (var d in drives) Drives.Add(d);

            // Replaces the hard-coded default with the drive name as the service spells it; if no
            // C: drive is listed, the default stays.
            var cDrive = Drives.FirstOrDefault(d => d.Name.StartsWith("C:", StringComparison.OrdinalIgnoreCase));
            if (cDrive != null)
                SelectedDrive = cDrive.Name;
        }
        catch (Exception ex)
        {
            StatusText = "读取分区失败: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ScanAiCacheAsync()
    {
        // Stops a second run while one is in progress; the flag is cleared in finally, including
        // on the early return below.
        if (IsScanning) return;
        AiTargets.Clear();
        CleanResult = "";
        IsScanning = true;
        StatusText = "正在扫描 AI 与常用工具缓存...";
        _scanCts = new CancellationTokenSource();

        // Progress reports are accepted but ignored.
        var progress = new Progress<int>(p => { });
        try
        {
            var targets = await _spaceService.ScanAiCacheAsync(progress, _scanCts.Token);
            foreach (var t in targets) AiTargets.Add(t);
            // With no results, the status is set and the method returns before SelectedCleanSize
            // is raised; the list is already empty.
            if (targets.Count == 0)
            {
                StatusText = "未发现可清理的 AI 工具缓存";
                return;
            }
            var total = targets.Sum(t => t.SizeBytes);
            var size = total >= 1024L * 1024 * 1024
                ? $"{Math.Round(total / 1024.0 / 1024 / 1024, 1)} GB"
                : $"{Math.Round(total / 1024.0 / 1024)} MB";
            StatusText = $"发现 {targets.Count} 类 AI 工具缓存，共可释放 {size}";
            OnPropertyChanged(nameof(SelectedCleanSize));
        }
        catch (OperationCanceledException)
        {
            StatusText = "扫描已取消";
        }
        catch (Exception ex)
        {
            StatusText = "扫描失败: " + ex.Message;
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private async Task CleanAsync()
    {
        var selected = AiTargets.Where(t => t.IsSelected).ToList();
        // The empty-selection check runs before the busy check, so the hint appears even while a
        // clean is running.
        if (selected.Count == 0)
        {
            CleanResult = "请先勾选要清理的缓存项";
            return;
        }
        if (IsCleaning) return;

        // Modal prompt; nothing is deleted unless the user answers Yes.
        var result = MessageBox.Show(
            $"将清理 {selected.Count} 项缓存（预计释放 {SelectedCleanSize}）。缓存清理后对应工具会自动重建，不影响账号与数据。\n\n是否继续？",
            "确认清理", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        IsCleaning = true;
        StatusText = "正在清理缓存...";
        CleanResult = "";

        var progress = new Progress<double>(p => { });
        try
        {
            var freed = await _spaceService.CleanAsync(selected, progress);
            CleanResult = freed >= 1024L * 1024 * 1024
                ? $"已释放 {Math.Round(freed / 1024.0 / 1024 / 1024, 1)} GB 空间"
                : $"已释放 {Math.Round(freed / 1024.0 / 1024)} MB 空间";
            StatusText = CleanResult;

            // Every row that was sent for cleaning is removed, using the freed total that the
            // service returns.
            foreach (var s in selected) AiTargets.Remove(s);
            OnPropertyChanged(nameof(SelectedCleanSize));
        }
        catch (Exception ex)
        {
            CleanResult = "清理失败: " + ex.Message;
        }
        finally
        {
            IsCleaning = false;
        }
    }

    [RelayCommand]
    private async Task AnalyzeDirsAsync()
    {
        if (IsAnalyzing) return;
        DirUsages.Clear();
        IsAnalyzing = true;
        StatusText = "正在分析 " + SelectedDrive + " 目录占用（大数据量可能需要一会）...";
        _dirCts = new CancellationTokenSource();

        var progress = new Progress<int>(_ => { });
        try
        {
            // Ensures a trailing backslash, so "D:" becomes "D:\" while "C:\" is passed unchanged.
            var root = SelectedDrive.EndsWith("\\") ? SelectedDrive : SelectedDrive + "\\";
            var dirs = await _spaceService.GetDirUsageAsync(root, progress, _dirCts.Token, 20);
            foreach (var d in dirs) DirUsages.Add(d);
            StatusText = $"目录占用分析完成，展示最大的 {dirs.Count} 个目录";
        }
        catch (OperationCanceledException)
        {
            StatusText = "分析已取消";
        }
        catch (Exception ex)
        {
            StatusText = "分析失败: " + ex.Message;
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    [RelayCommand]
    private void CancelScan()
    {
        // Cancels all three kinds of work at once; a source that was never created is skipped by
        // the null-conditional call.
        _scanCts?.Cancel();
        _orphanCts?.Cancel();
        _dirCts?.Cancel();
        StatusText = "正在取消...";
    }

    [RelayCommand]
    private async Task ScanOrphanAsync()
    {
        if (IsScanningOrphan) return;
        OrphanTargets.Clear();
        OrphanStatus = "";
        IsScanningOrphan = true;
        // Replaces the blank set just above; the status stays non-empty while the scan runs.
        OrphanStatus = "正在扫描 AppData 残留数据（应用本体已卸载但数据残留）...";
        _orphanCts = new CancellationTokenSource();

        var progress = new Progress<int>(_ => { });
        try
        {
            var targets = await _spaceService.ScanOrphanAsync(progress, _orphanCts.Token);
            foreach (var t in targets) OrphanTargets.Add(t);
            if (targets.Count == 0)
            {
                OrphanStatus = "未发现明显的残留数据";
                return;
            }
            var total = targets.Sum(t => t.SizeBytes);
            // The advice to confirm before deleting is appended only when the total reaches 1 GiB.
            OrphanStatus = total >= 1024L * 1024 * 1024
                ? $"发现 {targets.Count} 个残留数据目录，共 {Math.Round(total / 1024.0 / 1024 / 1024, 1)} GB（请确认应用未使用后再勾选清理）"
                : $"发现 {targets.Count} 个残留数据目录，共 {Math.Round(total / 1024.0 / 1024)} MB";
        }
        catch (OperationCanceledException)
        {
            OrphanStatus = "扫描已取消";
        }
        catch (Exception ex)
        {
            OrphanStatus = "扫描失败: " + ex.Message;
        }
        finally
        {
            IsScanningOrphan = false;
        }
    }

    [RelayCommand]
    private async Task CleanOrphanAsync()
    {
        // Unlike CleanAsync, this path sets no busy flag and reports progress only through
        // OrphanStatus.
        var selected = OrphanTargets.Where(t => t.IsSelected).ToList();
        if (selected.Count == 0)
        {
            OrphanStatus = "请先勾选要清理的残留项";
            return;
        }

        var total = selected.Sum(t => t.SizeBytes);
        var size = total >= 1024L * 1024 * 1024
            ? $"{Math.Round(total / 1024.0 / 1024 / 1024, 1)} GB"
            : $"{Math.Round(total / 1024.0 / 1024)} MB";

        var result = MessageBox.Show(
            $"将删除 {selected.Count} 个残留数据目录（预计释放 {size}）。\n\n这些是应用本体已不存在的残留数据，删除后不可恢复。是否继续？",
            "确认清理残留数据", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // Reuses the same service delete as the cache clean, with progress ignored.
            var freed = await _spaceService.CleanAsync(selected, new Progress<double>(_ => { }));
            OrphanStatus = freed >= 1024L * 1024 * 1024
                ? $"已清理残留数据，释放 {Math.Round(freed / 1024.0 / 1024 / 1024, 1)} GB"
                : $"已清理残留数据，释放 {Math.Round(freed / 1024.0 / 1024)} MB";

            foreach (var s in selected) OrphanTargets.Remove(s);
        }
        catch (Exception ex)
        {
            OrphanStatus = "清理失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Also exposed as a command, so the view can reload the list after the user changes page-file
    /// settings.
    /// </summary>
    [RelayCommand]
    private async Task LoadPageFilesAsync()
    {
        try
        {
            // Cleared before the await, so the list is empty while the query runs and stays empty
            // if the query fails.
            PageFiles.Clear();
            var pages = await _spaceService.GetPageFileInfoAsync();
            foreach (var p in pages) PageFiles.Add(p);

            if (pages.Count == 0)
                PageFileInfo = "未检测到 pagefile.sys（系统可能已禁用或使用其他配置）";
            else
                PageFileInfo = "检测到虚拟内存页面文件，若在系统盘可迁移到空间充足的盘释放空间";
        }
        catch (Exception ex)
        {
            PageFileInfo = "检测失败: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenPageFileSettings()
    {
        try
        {
            // Opens the performance-options dialog directly through the shell.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "SystemPropertiesPerformance.exe",
                UseShellExecute = true
            });
        }
        catch
        {
            try
            {
                // If that launch throws, falls back to the System Properties control-panel applet;
                // a failure here is swallowed and no message is shown.
                System.Diagnostics.Process.Start("control", "sysdm.cpl,,3");
            }
            catch { }
        }
    }

    [RelayCommand]
    private void OpenFolder(DirUsage dir)
    {
        // The command parameter comes from the bound row and may be null.
        if (dir == null) return;
        try
        {
            // The path is wrapped in quotes so folders with spaces reach Explorer as a single
            // argument; launch errors are ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{dir.Path}\"",
                UseShellExecute = true
            });
        }
        catch { }
    }
}
