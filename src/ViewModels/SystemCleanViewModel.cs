/*
 * Scans for cleanable targets, lists them with a formatted total size, and cleans the selected
 * ones after an optional confirmation and a coin charge check under "clean_deep". The charge is
 * consumed only after the clean service returned, then a rescan rebuilds the list and total.
 * Cleaning progress flows from the service through a Progress<double> into CleanProgress, while
 * IsScanning and IsCleaning mark the running phases.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

/// <summary>
/// 系统清理功能的 ViewModel
/// </summary>
public partial class SystemCleanViewModel : ObservableObject
{
    private readonly ISystemCleanService _cleanService;
    private readonly SettingsService _settingsService;
    private readonly ChargeGuard _charge;

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private bool _isCleaning;

    [ObservableProperty]
    private double _cleanProgress;

    [ObservableProperty]
    private string _statusText = "点击扫描开始检测";

    [ObservableProperty]
    private string _totalSizeText = "0 MB";

    [ObservableProperty]
    private long _totalSize;

    public ObservableCollection<CleanTarget> Targets { get; } = [];

    public SystemCleanViewModel(
        ISystemCleanService cleanService,
        SettingsService settingsService,
        ChargeGuard charge)
    {
        _cleanService = cleanService;
        _settingsService = settingsService;
        _charge = charge;
    }

    /// <summary>
    /// 扫描可清理项目
    /// </summary>
    [RelayCommand]
    private async Task ScanAsync()
    {
        IsScanning = true;
        StatusText = "正在扫描...";
        // The list is emptied before the scan starts, so a failed scan leaves it empty.
        Targets.Clear();

        try
        {
            var targets = await _cleanService.ScanAsync();
            foreach (var target in targets)
            {
                Targets.Add(target);
            }

            // The total covers every scanned target, not just the selected ones.
            TotalSize = targets.Sum(t => t.Size);
            TotalSizeText = FormatSize(TotalSize);
            StatusText = $"扫描完成，发现 {targets.Count} 项可清理内容";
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

    /// <summary>
    /// 执行清理（清理前会弹窗确认）
    /// </summary>
    [RelayCommand]
    private async Task CleanAsync()
    {
        // Snapshot of the selected targets; later checkbox changes do not affect this run.
        var selected = Targets.Where(t => t.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText = "请先选择要清理的项目";
            return;
        }

        var settings = _settingsService.GetSettings();

        // The prompt only appears when the setting is on, and it reports the size of the selected
        // targets alone.
        if (settings.ConfirmBeforeClean)
        {
            var selectedSize = selected.Sum(t => t.Size);
            var result = MessageBox.Show(
                $"确定要清理选中的 {selected.Count} 项内容，预计释放 {FormatSize(selectedSize)} 空间吗？",
                "确认清理",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;
        }

        // The cleaning flag is raised before the charge check, so each early return below lowers
        // it again by hand, while the finally block covers the rest.
        IsCleaning = true;
        CleanProgress = 0;
        StatusText = "正在清理...";

        var decision = await _charge.CheckAsync("clean_deep", "系统清理");
        if (!decision.CanUse)
        {
            IsCleaning = false;
            StatusText = decision.Message;
            if (decision.Insufficient)
                MessageBox.Show(decision.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (decision.NeedCharge)
        {
            var confirm = MessageBox.Show(decision.Message + "\n\n是否继续？",
                "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                IsCleaning = false;
                StatusText = "已取消（本次未扣费）";
                return;
            }
        }

        // 退款保护：只有主操作成功才提交扣费
        var refKey = Guid.NewGuid().ToString("N");

        try
        {
            // Progress<T> raises its handler through the context captured when it is created, so
            // updates reach the bound property on that context.
            var progress = new Progress<double>(p => CleanProgress = p);
            var freedSize = await _cleanService.CleanAsync(selected, progress, settings.KeepRecentFiles);

            // The running total drops by the bytes actually freed, although the rescan that
            // follows recomputes it from fresh results.
            TotalSize -= freedSize;
            TotalSizeText = FormatSize(TotalSize);
            StatusText = $"清理完成，释放 {FormatSize(freedSize)} 空间";

            // 清理成功 → 消费葫芦币
            try { await _charge.ConsumeAsync("clean_deep", refKey, "系统清理"); } catch { }

            // 清理后重新扫描
            await ScanAsync();
        }
        catch (Exception ex)
        {
            // A failed clean reaches this catch before consumption, so no charge is committed.
            StatusText = $"清理失败: {ex.Message}";
        }
        finally
        {
            IsCleaning = false;
        }
    }

    /// <summary>
    /// Picks the largest unit the value stays below, e.g. 1536 bytes gives "1.5 KB" and 1048576
    /// bytes gives "1.0 MB", with gigabytes shown to two decimals.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
        };
    }
}
