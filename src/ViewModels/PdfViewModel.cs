/*
 * Drives a WPF page of PDF tools: single-file commands act on FilePath, batch commands act on the
 * BatchFiles list, and all of them hand the real work to IPdfService. Each paid command runs in
 * one order: it collects paths through dialogs, asks ChargeGuard through EnsureChargeAsync (which
 * may prompt the user), calls the service, and calls ConsumeAsync with the reference key only
 * after that call returns. Single-file text extraction and file selection skip the charge step.
 * Results and failures are reported through StatusText, IsProcessing and, for batches,
 * BatchProgressText, not thrown to the caller. Batch commands pass their reference key through the
 * _lastBatchRef field, which EnsureBatchAsync sets just before each loop.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using Microsoft.Win32;

namespace SelneRia.ViewModels;

public partial class PdfViewModel : ObservableObject
{
    private readonly IPdfService _pdfService;
    /// <summary>
    /// Every paid command checks and consumes under the same feature key, "pdf_advanced", with the
    /// operation name as a second argument.
    /// </summary>
    private readonly ChargeGuard _charge;

    /// <summary>
    /// Input for every single-file command; an empty string means nothing is chosen, and those
    /// commands return early, most with a hint in StatusText.
    /// </summary>
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _extractedText = "";
    /// <summary>
    /// Set before service work starts and cleared in a finally block, so it returns to false on
    /// failure as well.
    /// </summary>
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string _statusText = "选择 PDF 文件开始操作";
    /// <summary>
    /// The list order sets the 1-based index that BatchStem uses to tell apart inputs with the same
    /// name.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _batchFiles = new();
    [ObservableProperty] private string _batchSummary = "未选择批量文件";
    [ObservableProperty] private string _batchProgressText = "";
    /// <summary>
    /// Trimmed when passed to the service; a blank or whitespace-only value stops both watermark
    /// commands before any dialog opens.
    /// </summary>
    [ObservableProperty] private string _watermarkText = "内部资料";

    public PdfViewModel(IPdfService pdfService, ChargeGuard charge)
    {
        _pdfService = pdfService;
        _charge = charge;
    }

    /// <summary>
    /// Returns (true, key) when the operation may run, and (false, null) when the user is refused
    /// or declines; on every false path StatusText already explains why.
    /// </summary>
    private async Task<(bool ok, string? refKey)> EnsureChargeAsync(string opName)
    {
        var d = await _charge.CheckAsync("pdf_advanced", opName);
        if (!d.CanUse)
        {
            StatusText = d.Message;
            // Only a refusal flagged as insufficient balance gets a message box; other refusals
            // show only in StatusText.
            if (d.Insufficient) System.Windows.MessageBox.Show(d.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (false, null);
        }
        if (d.NeedCharge)
        {
            // A charged operation needs an explicit Yes; No or closing the box cancels before any
            // work or consumption.
            var r = System.Windows.MessageBox.Show(d.Message + "\n\n是否继续？", "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) { StatusText = "已取消（本次未扣费）"; return (false, null); }
        }
        // A fresh key for each check, formatted as 32 hex digits without dashes; the caller passes
        // the same key to ConsumeAsync so the consumption matches this check.
        return (true, Guid.NewGuid().ToString("N"));
    }

    [RelayCommand]
    private Task SelectFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 PDF 文件",
            Filter = "PDF 文件|*.pdf|所有文件|*.*"
        };
        // ShowDialog returns bool?, so only true counts; cancelling leaves the earlier FilePath in
        // place.
        if (dialog.ShowDialog() == true)
            FilePath = dialog.FileName;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ExtractTextAsync()
    {
        // Returns silently with no status message and no charge check.
        if (string.IsNullOrEmpty(FilePath)) return;

        IsProcessing = true;
        StatusText = "正在提取文本...";

        try
        {
            ExtractedText = await _pdfService.ExtractTextAsync(FilePath);
            StatusText = "文本提取完成";
        }
        catch (Exception ex)
        {
            StatusText = $"提取失败: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task MergeAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择多个 PDF 文件（按住 Ctrl 多选）",
            Filter = "PDF 文件|*.pdf",
            Multiselect = true
        };

        if (dialog.ShowDialog() != true) return;

        // Ask where to save
        var saveDialog = new SaveFileDialog
        {
            Title = "保存合并后的 PDF",
            Filter = "PDF 文件|*.pdf",
            FileName = "merged.pdf"
        };
        // Both dialogs come before the charge check, so cancelling either one never brings up a
        // charge prompt.
        if (saveDialog.ShowDialog() != true) return;

        var (ok, refKey) = await EnsureChargeAsync("合并 PDF");
        if (!ok) return;

        IsProcessing = true;
        StatusText = "正在合并 PDF...";

        try
        {
            // Copies the selected paths in the order the dialog returns them.
            var filePaths = new List<string>(dialog.FileNames);
            await _pdfService.MergeAsync(filePaths, saveDialog.FileName);
            StatusText = $"合并完成，共 {filePaths.Count} 个文件";
            // Reached only when MergeAsync returned without an exception, so a failed merge never
            // consumes; any error from ConsumeAsync is swallowed so the success status stays.
            if (refKey != null) { try { await _charge.ConsumeAsync("pdf_advanced", refKey, "合并 PDF"); } catch { } }
        }
        catch (Exception ex)
        {
            StatusText = $"合并失败: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task SplitAsync()
    {
        if (string.IsNullOrEmpty(FilePath)) { StatusText = "请先选择要拆分的 PDF 文件"; return; }

        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择拆分后的保存目录"
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // The charge check comes after the folder choice, so a cancelled folder dialog costs
        // nothing.
        var (ok, refKey) = await EnsureChargeAsync("拆分 PDF");
        if (!ok) return;

        IsProcessing = true;
        StatusText = "正在拆分 PDF...";

        try
        {
            await _pdfService.SplitAsync(FilePath, dialog.SelectedPath, 1);
            StatusText = "拆分完成";
            if (refKey != null) { try { await _charge.ConsumeAsync("pdf_advanced", refKey, "拆分 PDF"); } catch { } }
        }
        catch (Exception ex)
        {
            StatusText = $"拆分失败: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task CompressAsync()
    {
        if (string.IsNullOrEmpty(FilePath)) { StatusText = "请先选择要压缩的 PDF 文件"; return; }

        var saveDialog = new SaveFileDialog
        {
            Title = "保存压缩后的 PDF",
            Filter = "PDF 文件|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(FilePath) + "_compressed.pdf"
        };
        if (saveDialog.ShowDialog() != true) return;

        var (ok, refKey) = await EnsureChargeAsync("压缩 PDF");
        if (!ok) return;

        IsProcessing = true;
        StatusText = "正在压缩 PDF...";

        try
        {
            await _pdfService.CompressAsync(FilePath, saveDialog.FileName);
            // Sizes are read after compression. Example: 2,000,000 bytes in and 1,500,000 out
            // gives (1 − 0.75) × 100 = 25.0%; a larger output yields a negative percentage.
            var originalSize = new FileInfo(FilePath).Length;
            var compressedSize = new FileInfo(saveDialog.FileName).Length;
            var reduction = (1 - (double)compressedSize / originalSize) * 100;
            StatusText = $"压缩完成，体积减少 {reduction:F1}%";
            if (refKey != null) { try { await _charge.ConsumeAsync("pdf_advanced", refKey, "压缩 PDF"); } catch { } }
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

    [RelayCommand]
    private async Task WordToPdfAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 Word 文件",
            Filter = "Word 文件|*.docx;*.doc|所有文件|*.*"
        };

        if (dialog.ShowDialog() != true) { StatusText = "未选择文件"; return; }

        var wordPath = dialog.FileName;
        // Output sits beside the input with only the extension swapped: C:\docs\a.docx gives
        // C:\docs\a.pdf; no save dialog is shown.
        var outputPath = System.IO.Path.ChangeExtension(wordPath, ".pdf");

        var (ok, refKey) = await EnsureChargeAsync("Word 转 PDF");
        if (!ok) return;

        IsProcessing = true;
        StatusText = "正在转换...";

        try
        {
            await _pdfService.WordToPdfAsync(wordPath, outputPath);
            StatusText = $"转换完成: {System.IO.Path.GetFileName(outputPath)}";
            if (refKey != null) { try { await _charge.ConsumeAsync("pdf_advanced", refKey, "Word 转 PDF"); } catch { } }
        }
        catch (Exception ex)
        {
            StatusText = $"转换失败: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task ConvertToImagesAsync(string outputDir)
    {
        if (string.IsNullOrEmpty(FilePath)) { StatusText = "请先选择要转换的 PDF 文件"; return; }

        var (ok, refKey) = await EnsureChargeAsync("PDF 转图片");
        if (!ok) return;

        IsProcessing = true;
        StatusText = "正在转换图片...";

        try
        {
            await _pdfService.ConvertToImagesAsync(FilePath, outputDir);
            StatusText = "转换完成";
            if (refKey != null) { try { await _charge.ConsumeAsync("pdf_advanced", refKey, "PDF 转图片"); } catch { } }
        }
        catch (Exception ex)
        {
            StatusText = $"转换失败: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private void UpdateBatchSummary()
    {
        // Any change to the list also clears the progress text left over from an earlier batch.
        BatchSummary = BatchFiles.Count == 0 ? "未选择批量文件" : $"已选择 {BatchFiles.Count} 个文件";
        BatchProgressText = "";
    }

    [RelayCommand]
    private Task SelectBatchFilesAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择多个 PDF 文件（按住 Ctrl 多选）",
            Filter = "PDF 文件|*.pdf",
            Multiselect = true
        };
        if (dialog.ShowDialog() == true)
        {
            // Contains uses ordinal, case-sensitive string equality, so the same path selected
            // twice is skipped, but paths differing only in letter case are both added.
            foreach (var f in dialog.FileNames)
                if (!BatchFiles.Contains(f)) BatchFiles.Add(f);
            UpdateBatchSummary();
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ClearBatchFiles()
    {
        BatchFiles.Clear();
        UpdateBatchSummary();
    }

    [RelayCommand]
    private void RemoveBatchFile(string path)
    {
        // Remove does nothing if the path is absent; the summary is refreshed either way.
        BatchFiles.Remove(path);
        UpdateBatchSummary();
    }

    /// <summary>
    /// Shared gate for the batch commands: rejects an empty list, runs the charge check, and stores
    /// the key in _lastBatchRef for the ConsumeAsync call after the loop.
    /// </summary>
    private async Task<bool> EnsureBatchAsync(string opName)
    {
        if (BatchFiles.Count == 0) { StatusText = "请先选择批量文件"; return false; }
        var (ok, refKey) = await EnsureChargeAsync(opName);
        if (!ok) return false;
        _lastBatchRef = refKey;
        return true;
    }
    /// <summary>
    /// Holds the key only between EnsureBatchAsync and the end of the same batch command; each
    /// batch run overwrites it.
    /// </summary>
    private string? _lastBatchRef;

    /// <summary>
    /// Output name stem of the i-th batch file (i counts from 1). A name that an earlier file of
    /// the batch already has gets "_i", so two inputs of one name from different folders do not
    /// write the same output.
    /// </summary>
    private string BatchStem(string file, int i)
    {
        var stem = System.IO.Path.GetFileNameWithoutExtension(file);
        // Example: with C:\a\report.pdf and D:\b\Report.pdf, i=1 checks no earlier files and gives
        // "report"; i=2 finds a case-insensitive match and gives "Report_2".
        return BatchFiles.Take(i - 1).Any(f => string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase))
            ? $"{stem}_{i}" : stem;
    }

    [RelayCommand]
    private async Task AddWatermarkAsync()
    {
        if (string.IsNullOrEmpty(FilePath)) { StatusText = "请先选择 PDF 文件"; return; }
        if (string.IsNullOrWhiteSpace(WatermarkText)) { StatusText = "请输入水印文字"; return; }

        var saveDialog = new SaveFileDialog
        {
            Title = "保存加水印后的 PDF",
            Filter = "PDF 文件|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(FilePath) + "_watermarked.pdf"
        };
        // The save dialog opens before the charge check, so cancelling it never prompts.
        if (saveDialog.ShowDialog() != true) return;

        var (ok, refKey) = await EnsureChargeAsync("添加水印");
        if (!ok) return;

        IsProcessing = true;
        StatusText = "正在添加水印...";

        try
        {
            await _pdfService.AddWatermarkAsync(FilePath, saveDialog.FileName, WatermarkText.Trim());
            StatusText = $"水印添加完成: {System.IO.Path.GetFileName(saveDialog.FileName)}";
            if (refKey != null) { try { await _charge.ConsumeAsync("pdf_advanced", refKey, "添加水印"); } catch { } }
        }
        catch (Exception ex)
        {
            StatusText = $"添加水印失败: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    [RelayCommand]
    private async Task BatchAddWatermarkAsync()
    {
        if (BatchFiles.Count == 0) { StatusText = "请先选择批量文件"; return; }
        if (string.IsNullOrWhiteSpace(WatermarkText)) { StatusText = "请输入水印文字"; return; }

        var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择加水印输出目录（每文件输出 xxx_watermarked.pdf）" };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Runs after the folder choice; EnsureBatchAsync checks the list count again and then runs
        // the charge check.
        if (!await EnsureBatchAsync("批量加水印")) return;

        IsProcessing = true;
        int okN = 0, failN = 0, i = 0;
        try
        {
            // i counts from 1 and feeds both the progress text and BatchStem; a failure in one
            // file is counted in its own catch block and the loop goes on to the next file.
            foreach (var file in BatchFiles)
            {
                i++; BatchProgressText = $"正在处理 {i}/{BatchFiles.Count}：{System.IO.Path.GetFileName(file)}";
                try
                {
                    var outPath = System.IO.Path.Combine(dialog.SelectedPath, BatchStem(file, i) + "_watermarked.pdf");
                    await _pdfService.AddWatermarkAsync(file, outPath, WatermarkText.Trim());
                    okN++;
                }
                catch { failN++; }
            }
            StatusText = $"批量加水印完成：成功 {okN}，失败 {failN}";
            // Called once for the whole batch, after the loop, with the key stored by
            // EnsureBatchAsync; errors are swallowed so the summary stays.
            try { await _charge.ConsumeAsync("pdf_advanced", _lastBatchRef, "批量加水印"); } catch { }
        }
        finally { IsProcessing = false; BatchProgressText = ""; }
    }

    [RelayCommand]
    private async Task BatchToImagesAsync()
    {
        if (BatchFiles.Count == 0) { StatusText = "请先选择批量文件"; return; }

        var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择输出目录（每个 PDF 转为一个子文件夹）" };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        if (!await EnsureBatchAsync("批量 PDF 转图片")) return;

        IsProcessing = true;
        int okN = 0, failN = 0, i = 0;
        try
        {
            foreach (var file in BatchFiles)
            {
                i++; BatchProgressText = $"正在处理 {i}/{BatchFiles.Count}：{System.IO.Path.GetFileName(file)}";
                // Each PDF gets its own output folder named from its stem plus "_img", so pages
                // from different inputs stay apart.
                try { await _pdfService.ConvertToImagesAsync(file, System.IO.Path.Combine(dialog.SelectedPath, BatchStem(file, i) + "_img")); okN++; }
                catch { failN++; }
            }
            StatusText = $"批量转图片完成：成功 {okN}，失败 {failN}";
            try { await _charge.ConsumeAsync("pdf_advanced", _lastBatchRef, "批量 PDF 转图片"); } catch { }
        }
        finally { IsProcessing = false; BatchProgressText = ""; }
    }

    [RelayCommand]
    private async Task BatchExtractTextAsync()
    {
        if (BatchFiles.Count == 0) { StatusText = "请先选择批量文件"; return; }

        var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择文本输出目录" };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        if (!await EnsureBatchAsync("批量提取文本")) return;

        IsProcessing = true;
        int okN = 0, failN = 0, i = 0;
        try
        {
            foreach (var file in BatchFiles)
            {
                i++; BatchProgressText = $"正在处理 {i}/{BatchFiles.Count}：{System.IO.Path.GetFileName(file)}";
                try
                {
                    var text = await _pdfService.ExtractTextAsync(file);
                    // One .txt file per input in the chosen folder, written with
                    // WriteAllTextAsync's default UTF-8 encoding.
                    await System.IO.File.WriteAllTextAsync(System.IO.Path.Combine(dialog.SelectedPath, BatchStem(file, i) + ".txt"), text);
                    okN++;
                }
                catch { failN++; }
            }
            StatusText = $"批量提取文本完成：成功 {okN}，失败 {failN}";
            try { await _charge.ConsumeAsync("pdf_advanced", _lastBatchRef, "批量提取文本"); } catch { }
        }
        finally { IsProcessing = false; BatchProgressText = ""; }
    }

    [RelayCommand]
    private async Task BatchCompressAsync()
    {
        if (BatchFiles.Count == 0) { StatusText = "请先选择批量文件"; return; }

        var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择压缩输出目录（每文件输出 xxx_compressed.pdf）" };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        if (!await EnsureBatchAsync("批量压缩 PDF")) return;

        IsProcessing = true;
        int okN = 0, failN = 0, i = 0;
        try
        {
            foreach (var file in BatchFiles)
            {
                i++; BatchProgressText = $"正在处理 {i}/{BatchFiles.Count}：{System.IO.Path.GetFileName(file)}";
                try
                {
                    // Outputs are named stem plus "_compressed.pdf"; BatchStem adds the index to
                    // the stem when an earlier input has the same name.
                    var outPath = System.IO.Path.Combine(dialog.SelectedPath, BatchStem(file, i) + "_compressed.pdf");
                    await _pdfService.CompressAsync(file, outPath);
                    okN++;
                }
                catch { failN++; }
            }
            StatusText = $"批量压缩完成：成功 {okN}，失败 {failN}";
            try { await _charge.ConsumeAsync("pdf_advanced", _lastBatchRef, "批量压缩 PDF"); } catch { }
        }
        finally { IsProcessing = false; BatchProgressText = ""; }
    }
}
