/*
 * A WPF view model for four file tools: finding and deleting duplicate files, batch renaming with
 * a preview, shredding files, and sorting a folder's files by type. The CommunityToolkit source
 * generators turn each [ObservableProperty] field into a notifying PascalCase property and each
 * [RelayCommand] method into a bindable command. Every paid action follows the same order: ask
 * ChargeGuard whether it may run, ask the user to confirm any charge, do the file work through
 * IFileToolService or File, and only then record the charge under a fresh GUID reference. Results
 * are reported through the status strings rather than thrown to the caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace SelneRia.ViewModels;

public partial class FileToolViewModel : ObservableObject
{
    private readonly IFileToolService _fileService;
    private readonly ChargeGuard _charge;
    /// <summary>
    /// Replaced with a new source at the start of each scan, so CancelDuplicateScan only affects
    /// the most recent scan.
    /// </summary>
    private CancellationTokenSource? _dupCts;

    [ObservableProperty]
    private bool isScanning;

    [ObservableProperty]
    private DuplicateGroup? selectedDuplicate;

    [ObservableProperty]
    private string duplicateDir = @"C:\";

    [ObservableProperty]
    private string duplicateStatus = "";

    public ObservableCollection<DuplicateGroup> Duplicates { get; } = new();

    [ObservableProperty]
    private string renameDir = @"C:\";

    [ObservableProperty]
    private string prefix = "";

    [ObservableProperty]
    private string replaceFrom = "";

    [ObservableProperty]
    private string replaceTo = "";

    [ObservableProperty]
    private string renameStatus = "";

    public ObservableCollection<RenameItem> RenamePreviews { get; } = new();

    [ObservableProperty]
    private string shredStatus = "";

    [ObservableProperty]
    private string organizeDir = "";

    [ObservableProperty]
    private string organizeStatus = "";

    public FileToolViewModel(IFileToolService fileService, ChargeGuard charge)
    {
        _fileService = fileService;
        _charge = charge;
    }

    [RelayCommand]
    private async Task FindDuplicatesAsync()
    {
        // Prevents overlapping scans from interleaving results in Duplicates.
        if (IsScanning)
        {
            return;
        }

        Duplicates.Clear();
        IsScanning = true;
        DuplicateStatus = $"正在扫描 {DuplicateDir}...";
        _dupCts = new CancellationTokenSource();
        var progress = new Progress<int>(count => { });

        try
        {
            // Groups are added only after the whole scan returns, so a cancelled or failed scan
            // leaves the list empty.
            var results = await _fileService.FindDuplicateFilesAsync(
                DuplicateDir,
                progress,
                _dupCts.Token,
                50);

            foreach (var group in results)
            {
                Duplicates.Add(group);
            }

            DuplicateStatus = $"发现 {results.Count} 组重复文件";
        }
        catch (OperationCanceledException)
        {
            DuplicateStatus = "扫描已取消";
        }
        catch (Exception ex)
        {
            DuplicateStatus = "扫描失败: " + ex.Message;
        }
        finally
        {
            // Runs on every exit path, so the scanning flag cannot stay set after an error or a
            // cancellation.
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void CancelDuplicateScan()
    {
        _dupCts?.Cancel();
    }

    /// <summary>
    /// 删除单组中保留首个文件之外的所有重复文件（保留每组第一个）。
    /// </summary>
    [RelayCommand]
    private async Task DeleteDuplicateGroupAsync(DuplicateGroup? group)
    {
        // A group of zero or one file has nothing to delete, so it returns before any charge
        // check.
        if (group == null || group.Files.Count <= 1)
        {
            return;
        }

        var decision = await _charge.CheckAsync("file_shred", "重复文件清理");
        if (!decision.CanUse)
        {
            if (decision.Insufficient)
            {
                MessageBox.Show(decision.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                DuplicateStatus = decision.Message;
            }
            return;
        }
        // When a charge applies, declining the prompt stops the action before any file is touched.
        if (decision.NeedCharge && MessageBox.Show(decision.Message + "\n\n是否继续？", "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var refKey = Guid.NewGuid().ToString("N");
        var deleted = 0;
        // Skip(1) keeps the first file of the group, so a group of 3 deletes at most 2.
        var toDelete = group.Files.Skip(1);
        foreach (var file in toDelete)
        {
            try
            {
                // A file that fails to delete is skipped silently and is not counted in deleted.
                File.Delete(file);
                deleted++;
            }
            catch { }
        }

        // The group is removed from the list whatever the count, and the charge is recorded once
        // the loop ends; an error while recording it is ignored.
        Duplicates.Remove(group);
        DuplicateStatus = $"已删除 {deleted} 个重复文件";
        try { await _charge.ConsumeAsync("file_shred", refKey, "重复文件清理"); } catch { }
    }

    [RelayCommand]
    private async Task GenerateRenamePreviewAsync()
    {
        RenamePreviews.Clear();
        RenameStatus = "";

        if (!Directory.Exists(RenameDir))
        {
            RenameStatus = "目录不存在";
            return;
        }

        // Only names that BuildNewName actually changes become preview items, so the status count
        // excludes untouched files.
        var files = await _fileService.GetFilesAsync(RenameDir);

        foreach (var file in files)
        {
            var baseName = Path.GetFileName(file);
            var newName = BuildNewName(baseName);

            if (newName != baseName)
            {
                RenamePreviews.Add(new RenameItem
                {
                    OldPath = file,
                    NewPath = Path.Combine(RenameDir, newName),
                    OldName = baseName,
                    NewName = newName
                });
            }
        }

        RenameStatus = $"生成 {RenamePreviews.Count} 项重命名预览";
    }

    [RelayCommand]
    private async Task ApplyRenameAsync()
    {
        var success = 0;
        var failed = 0;

        // Each item is renamed independently, so one failure is counted and the rest still run;
        // the preview is cleared afterwards either way.
        foreach (var item in RenamePreviews)
        {
            try
            {
                await _fileService.RenameFileAsync(item.OldPath, item.NewPath);
                success++;
            }
            catch
            {
                failed++;
            }
        }

        RenameStatus = $"重命名完成：成功 {success} 项，失败 {failed} 项";
        RenamePreviews.Clear();
    }

    /// <summary>
    /// Splits at the last dot so only the stem is edited. For example, with ReplaceFrom "v1",
    /// ReplaceTo "v2" and Prefix "new_", "report.v1.txt" becomes "new_report.v2.txt". A leading dot
    /// (index 0), as in ".gitignore", is treated as part of the stem, with no extension.
    /// </summary>
    private string BuildNewName(string baseName)
    {
        var dotIndex = baseName.LastIndexOf('.');
        var nameOnly = dotIndex > 0 ? baseName[..dotIndex] : baseName;
        var ext = dotIndex > 0 ? baseName[dotIndex..] : "";

        var newName = nameOnly;

        // string.Replace throws on an empty search string, so replacing is skipped when
        // ReplaceFrom is empty.
        if (!string.IsNullOrEmpty(ReplaceFrom))
        {
            newName = newName.Replace(ReplaceFrom, ReplaceTo);
        }

        newName = Prefix + newName;
        return newName + ext;
    }

    /// <summary>
    /// 批量粉碎（彻底删除）文件。
    /// </summary>
    public async Task ShredAsync(IEnumerable<string> paths)
    {
        // A null sequence becomes an empty list, and blank paths are dropped before counting.
        var list = paths?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? new List<string>();
        if (list.Count == 0)
        {
            ShredStatus = "未选择文件";
            return;
        }

        // Unlike duplicate cleanup, the user confirms the irreversible delete before the charge
        // check runs.
        if (MessageBox.Show($"确定粉碎 {list.Count} 个文件吗？粉碎后文件将无法恢复。", "确认文件粉碎", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var decision = await _charge.CheckAsync("file_shred", "文件粉碎");
        if (!decision.CanUse)
        {
            ShredStatus = decision.Message;
            if (decision.Insufficient)
            {
                MessageBox.Show(decision.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }
        if (decision.NeedCharge && MessageBox.Show(decision.Message + "\n\n是否继续？", "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var refKey = Guid.NewGuid().ToString("N");
        try
        {
            var removed = await _fileService.SecureDeleteAsync(list);
            // The charge is recorded only after SecureDeleteAsync returns; an exception skips it
            // and shows the message instead.
            ShredStatus = $"粉碎完成：成功删除 {removed} 个文件（其余可能被占用或权限不足）";
            try { await _charge.ConsumeAsync("file_shred", refKey, "文件粉碎"); } catch { }
        }
        catch (Exception ex)
        {
            ShredStatus = "粉碎失败: " + ex.Message;
        }
    }

    /// <summary>
    /// 按类型归档指定目录。
    /// </summary>
    [RelayCommand]
    private async Task OrganizeAsync()
    {
        if (string.IsNullOrWhiteSpace(OrganizeDir))
        {
            OrganizeStatus = "请输入要归档的目录";
            return;
        }
        if (!Directory.Exists(OrganizeDir))
        {
            OrganizeStatus = "目录不存在";
            return;
        }
        if (MessageBox.Show($"确定将 {OrganizeDir} 下的文件按类型归档到分类子目录吗？", "确认归档", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var decision = await _charge.CheckAsync("file_organize", "按类型归档");
        if (!decision.CanUse)
        {
            OrganizeStatus = decision.Message;
            if (decision.Insufficient)
            {
                MessageBox.Show(decision.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }
        if (decision.NeedCharge && MessageBox.Show(decision.Message + "\n\n是否继续？", "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var refKey = Guid.NewGuid().ToString("N");
        var progress = new Progress<int>(p => { });
        try
        {
            var result = await _fileService.OrganizeByTypeAsync(OrganizeDir, progress);
            // Bytes are shown in MB with at most one decimal. For example, 1,572,864 bytes gives
            // "1.5" and 5,242,880 gives "5".
            OrganizeStatus = $"归档完成：移动 {result.Moved} 个文件，共 {result.MovedBytes / 1024.0 / 1024.0:0.#} MB";
            try { await _charge.ConsumeAsync("file_organize", refKey, "按类型归档"); } catch { }
        }
        catch (Exception ex)
        {
            OrganizeStatus = "归档失败: " + ex.Message;
        }
    }
}

/// <summary>
/// Holds one planned rename, keeping the full paths used for the move and the bare names shown in
/// the preview.
/// </summary>
public class RenameItem
{
    public string OldPath { get; set; } = "";
    public string NewPath { get; set; } = "";
    public string OldName { get; set; } = "";
    public string NewName { get; set; } = "";
}
