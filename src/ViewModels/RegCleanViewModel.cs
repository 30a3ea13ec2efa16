/*
 * Scans the registry for invalid entries and deletes the ones the user ticks, charging through
 * ChargeGuard under the "reg_clean" key. Scanning and cleaning are charged separately: each one
 * checks and confirms first, runs its RegCleanService call, and consumes with the reference key
 * only if that call did not throw. Items holds the scan results with their IsSelected flags, which
 * CleanAsync reads to decide what to clean.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class RegCleanViewModel : ObservableObject
{
    private readonly RegCleanService _service;
    private readonly ChargeGuard _charge;

    public ObservableCollection<RegCleanItem> Items { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = "点击「开始扫描」检查无效注册表项（卸载残留 / 无效程序路径 / 无效字体）";

    public RegCleanViewModel(RegCleanService service, ChargeGuard charge)
    {
        _service = service;
        _charge = charge;
    }

    /// <summary>
    /// Uses the same charge gate as the process view but with the "reg_clean" key. It returns false
    /// after showing the message when use is refused or the fee prompt is declined, and otherwise
    /// returns true with a new GUID reference.
    /// </summary>
    private async Task<(bool ok, string? refKey)> EnsureChargeAsync(string opName)
    {
        var d = await _charge.CheckAsync("reg_clean", opName);
        if (!d.CanUse)
        {
            StatusText = d.Message;
            if (d.Insufficient) MessageBox.Show(d.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (false, null);
        }
        if (d.NeedCharge && MessageBox.Show(d.Message + "\n\n是否继续？", "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            StatusText = "已取消（本次未扣费）";
            return (false, null);
        }
        return (true, Guid.NewGuid().ToString("N"));
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        var (ok, refKey) = await EnsureChargeAsync("注册表清理扫描");
        if (!ok) return;
        // IsLoading is raised only after the charge dialog, so the view is not shown busy while it
        // waits for the user's answer.
        IsLoading = true;
        StatusText = "正在扫描注册表...";
        try
        {
            var items = await _service.ScanAsync();
            // Items is cleared only after the scan returns, so a failed scan leaves the previous
            // results and their selections in place.
            Items.Clear();
            foreach (var i in items) Items.Add(i);
            StatusText = $"扫描完成，发现 {items.Count} 个无效注册表项";
            if (refKey != null) { try { await _charge.ConsumeAsync("reg_clean", refKey, "注册表清理扫描"); } catch { } }
        }
        catch (Exception ex)
        {
            StatusText = $"扫描失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CleanAsync()
    {
        // The selection is checked before charging, so an empty selection never triggers a charge
        // prompt.
        var selected = Items.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText = "未选择要清理的项";
            return;
        }
        var (ok, refKey) = await EnsureChargeAsync("执行注册表清理");
        if (!ok) return;
        IsLoading = true;
        try
        {
            var cleaned = await _service.CleanAsync(selected);
            // Every selected item leaves Items even when cleaned is lower; with 5 selected and 3
            // cleaned, the status reads 3/5 but all five rows are removed.
            foreach (var item in selected) Items.Remove(item);
            StatusText = $"已清理 {cleaned}/{selected.Count} 项无效注册表项";
            // Consumed once per clean call, whatever number was cleaned, and only if CleanAsync
            // did not throw.
            if (refKey != null) { try { await _charge.ConsumeAsync("reg_clean", refKey, "执行注册表清理"); } catch { } }
        }
        catch (Exception ex)
        {
            StatusText = $"清理失败: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
