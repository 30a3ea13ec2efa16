/*
 * Backs the archive screen: users pick files and folders through dialogs, and the work is handed
 * to IArchiveService. Choosing an archive lists its entries into Entries. Extracting and
 * compressing set IsProcessing and reset Progress, then pass a Progress<double> whose callback
 * writes the Progress property. Results and failures are reported through StatusText instead of
 * being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class ArchiveViewModel : ObservableObject
{
    private readonly IArchiveService _archiveService;

    [ObservableProperty]
    private string _sourcePath = "";

    [ObservableProperty]
    private string _extractPath = "";

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _statusText = "选择压缩文件或解压目标";

    public ObservableCollection<ArchiveEntry> Entries { get; } = new();

    public ArchiveViewModel(IArchiveService archiveService)
    {
        _archiveService = archiveService;
    }

    [RelayCommand]
    private async Task SelectArchiveAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择压缩文件",
            Filter = "压缩文件|*.zip;*.rar;*.7z;*.tar;*.gz|所有文件|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            SourcePath = dialog.FileName;
            // Listing happens right after selection, so Entries always reflects SourcePath once a
            // file is chosen.
            await LoadArchiveContentsAsync();
        }
    }

    [RelayCommand]
    private async Task ExtractAsync()
    {
        // Extraction needs an archive picked first; without one the command silently does nothing.
        if (string.IsNullOrEmpty(SourcePath)) return;

        var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            ExtractPath = dialog.SelectedPath;
            IsProcessing = true;
            Progress = 0;

            try
            {
                // Progress<T> captures the current synchronization context when created, so
                // reports from the service are posted back to the thread that started the command.
                var progress = new Progress<double>(p => Progress = p);
                await _archiveService.ExtractAsync(SourcePath, ExtractPath, progress);
                StatusText = "解压完成";
            }
            catch (Exception ex)
            {
                StatusText = $"解压失败: {ex.Message}";
            }
            finally
            {
                // In finally, so the busy flag clears after both success and failure.
                IsProcessing = false;
            }
        }
    }

    [RelayCommand]
    private async Task CompressAsync()
    {
        var folderDialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择要压缩的文件夹"
        };

        string? sourcePath = null;
        // Cancelling the folder dialog falls through to a file dialog, so a single file can be
        // compressed too; cancelling both leaves sourcePath null.
        if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            sourcePath = folderDialog.SelectedPath;
        }
        else
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择要压缩的文件",
                Filter = "所有文件|*.*"
            };
            if (fileDialog.ShowDialog() == true)
            {
                sourcePath = fileDialog.FileName;
            }
        }

        if (string.IsNullOrEmpty(sourcePath))
        {
            StatusText = "未选择文件或文件夹";
            return;
        }

        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存压缩文件",
            Filter = "ZIP 压缩包 (*.zip)|*.zip|7Z 压缩包 (*.7z)|*.7z|TAR 打包 (*.tar)|*.tar",
            FileName = Path.GetFileName(sourcePath) + ".zip"
        };

        if (saveDialog.ShowDialog() != true)
        {
            StatusText = "取消压缩";
            return;
        }

        var archivePath = saveDialog.FileName;
        // FilterIndex is 1-based and follows the filter order: picking the second entry (7Z) gives
        // SevenZip, the third gives Tar, and 1 or anything else gives Zip.
        var format = saveDialog.FilterIndex switch
        {
            2 => ArchiveFormat.SevenZip,
            3 => ArchiveFormat.Tar,
            _ => ArchiveFormat.Zip
        };

        IsProcessing = true;
        Progress = 0;
        StatusText = "正在压缩...";

        try
        {
            var progress = new Progress<double>(p => Progress = p);
            await _archiveService.CompressAsync(sourcePath, archivePath, format, progress);
            StatusText = $"压缩完成: {Path.GetFileName(archivePath)}";
        }
        catch (Exception ex)
        {
            StatusText = $"压缩失败: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private async Task LoadArchiveContentsAsync()
    {
        try
        {
            // On failure Entries is not cleared, so the list from the previously loaded archive
            // stays visible next to the error text.
            var entries = await _archiveService.ListContentsAsync(SourcePath);
            Entries.Clear();
            foreach (var entry in entries)
                Entries.Add(entry);
            StatusText = $"共 {entries.Count} 个文件";
        }
        catch (Exception ex)
        {
            StatusText = $"读取失败: {ex.Message}";
        }
    }
}
