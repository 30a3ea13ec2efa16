/*
 * Runs a large-file cleanup screen. On construction it loads drive overviews into Drives and
 * selects the first one. The scan command checks a "disk_scan" charge and asks for confirmation
 * when a charge applies. It then feeds the service's running file count into ScannedCount and
 * fills LargeFiles with the result. The charge is consumed only after a scan finishes without
 * cancellation or error, and _scanCts is shared between the scan and CancelScan.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace SelneRia.ViewModels;

/// <summary>
/// 硬盘大文件清理工具 ViewModel（Monitor 以外工具：前端展示层直接预扣）。
/// </summary>
public partial class DiskToolViewModel : ObservableObject
{
    private readonly IDiskToolService _diskService;
    private readonly ChargeGuard _charge;
    /// <summary>
    /// A new source is created for each scan, so CancelScan cancels the most recent one; before the
    /// first scan it is null and cancelling does nothing.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public ObservableCollection<DriveOverview> Drives { get; } = new();
    public ObservableCollection<LargeFileInfo> LargeFiles { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private double _scanProgress;
    [ObservableProperty] private int _scannedCount;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _selectedDrive = @"C:\";

    public DiskToolViewModel(IDiskToolService diskService, ChargeGuard charge)
    {
        _diskService = diskService;
        _charge = charge;
        // The task is discarded, so the constructor returns before drives are loaded; LoadAsync
        // catches its own exceptions into StatusText.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var drives = await _diskService.GetDriveOverviewAsync();
            Drives.Clear();
            foreach (var d in drives)
                Drives.Add(d);
            // When the service returns no drives, SelectedDrive keeps its default root.
            if (Drives.Count > 0)
                SelectedDrive = Drives[0].Name;
        }
        catch (Exception ex)
        {
            StatusText = $"读取分区失败: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ScanLargeFilesAsync()
    {
        // A second invocation while a scan is running returns here, before any charge check or
        // prompt.
        if (IsScanning)
            return;

        var dec = await _charge.CheckAsync("disk_scan", "大文件扫描");
        // A refused check ends with its message in StatusText; the warning box appears only when
        // the refusal is marked Insufficient.
        if (!dec.CanUse)
        {
            StatusText = dec.Message;
            if (dec.Insufficient)
                MessageBox.Show(dec.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (dec.NeedCharge)
        {
            var ok = MessageBox.Show($"{dec.Message}\n\n是否继续？", "葫芦币消费",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes)
                return;
        }

        // Each scan gets a fresh key, generated only after the user has accepted the charge.
        var chargeRefKey = Guid.NewGuid().ToString("N");

        LargeFiles.Clear();
        ScannedCount = 0;
        ScanProgress = 0;
        IsScanning = true;
        StatusText = $"正在扫描 {SelectedDrive} 中的大文件...";

        _scanCts = new CancellationTokenSource();

        // Progress<int> captures the UI synchronization context when created here, so count
        // reports from the service update ScannedCount on the UI thread.
        var progress = new Progress<int>(count => ScannedCount = count);

        try
        {
            var result = await _diskService.ScanLargeFilesAsync(SelectedDrive, progress, _scanCts.Token, 50, 100);

            foreach (var f in result)
                LargeFiles.Add(f);

            StatusText = $"扫描完成：共 {ScannedCount} 个文件，发现 {result.Count} 个大文件";

            try
            {
                // Consumption errors are swallowed so a finished scan keeps its results and
                // status; cancelled or failed scans never reach this call.
                await _charge.ConsumeAsync("disk_scan", chargeRefKey, "大文件扫描");
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            StatusText = "扫描已取消";
        }
        catch (Exception ex)
        {
            StatusText = $"扫描失败: {ex.Message}";
        }
        finally
        {
            // Reset in finally so the command can run again after success, cancellation or
            // failure.
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void CancelScan()
    {
        _scanCts?.Cancel();
        // This is only an interim status; the final text is set by the scan's cancellation handler
        // once the service observes the token.
        StatusText = "正在取消扫描...";
    }

    [RelayCommand]
    private void DeleteFile(LargeFileInfo? file)
    {
        if (file == null) return;
        // The entry is removed from LargeFiles only if DeleteFile returns without throwing.
        _diskService.DeleteFile(file.Path);
        LargeFiles.Remove(file);
        StatusText = $"已删除: {file.Name}";
    }

    [RelayCommand]
    private void OpenFileLocation(LargeFileInfo? file)
    {
        if (file == null) return;
        var dir = Path.GetDirectoryName(file.Path);
        // A path with no directory part, such as a drive root, gets no Explorer window.
        if (string.IsNullOrEmpty(dir)) return;
        Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{file.Path}\"", UseShellExecute = true });
    }
}
