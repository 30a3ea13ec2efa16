/*
 * Lists installed drivers with an optional third-party-only filter, and lets the user uninstall a
 * third-party driver or back up the driver list to a chosen folder. Each of the three actions
 * passes through EnsureChargeAsync for a "driver_manage" check and confirmation. It then calls
 * ConsumeAsync with the returned key only after the service call returns without throwing. _all
 * holds the full list from the last load, and ApplyFilter rebuilds the bound Drivers collection
 * from it whenever the list or ThirdPartyOnly changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;

namespace SelneRia.ViewModels;

/// <summary>
/// 驱动列表 / 卸载 / 备份 ViewModel（Monitor 以外工具：前端展示层直接预扣）。
/// 系统驱动仅展示不卸载。
/// </summary>
public partial class DriverViewModel : ObservableObject
{
    private readonly DriverService _service;
    private readonly ChargeGuard _charge;

    public ObservableCollection<DriverInfo> Drivers { get; } = new();
    /// <summary>
    /// Unfiltered source for Drivers: replaced whole on refresh and edited in place by uninstall.
    /// </summary>
    private List<DriverInfo> _all = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = "点击「加载驱动列表」查看已安装驱动";
    [ObservableProperty] private bool _thirdPartyOnly;
    [ObservableProperty] private int _thirdPartyCount;

    public DriverViewModel(DriverService service, ChargeGuard charge)
    {
        _service = service;
        _charge = charge;
    }

    /// <summary>
    /// 前端预扣：检查 → 必要时确认 → 生成本次消费流水号。
    /// 供加载 / 卸载 / 备份触发时调用。
    /// </summary>
    private async Task<(bool ok, string? refKey)> EnsureChargeAsync(string opName)
    {
        // Returns (false, null) both when use is refused and when the user declines the charge;
        // only a refusal with Insufficient set also shows a warning box.
        var dec = await _charge.CheckAsync("driver_manage", opName);
        if (!dec.CanUse)
        {
            StatusText = dec.Message;
            if (dec.Insufficient)
                MessageBox.Show(dec.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (false, null);
        }
        if (dec.NeedCharge)
        {
            var ok = MessageBox.Show($"{dec.Message}\n\n是否继续？", "葫芦币消费",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes)
            {
                StatusText = "已取消（本次未扣费）";
                return (false, null);
            }
        }
        // A fresh hex GUID is returned on every accepted path, including when no charge is needed,
        // and callers pass it to ConsumeAsync.
        return (true, Guid.NewGuid().ToString("N"));
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var (ok, refKey) = await EnsureChargeAsync("加载驱动列表");
        if (!ok) return;

        // IsLoading is raised only after the charge is accepted, so a declined charge leaves the
        // view untouched.
        IsLoading = true;
        StatusText = "正在读取驱动列表...";
        try
        {
            _all = await _service.GetDriversAsync();
            // Counted from the full list, so the number is the same whichever filter is active.
            ThirdPartyCount = _all.Count(d => d.IsThirdParty);
            ApplyFilter();
            StatusText = $"共 {_all.Count} 个驱动（第三方 {ThirdPartyCount} 个）";
            if (refKey != null)
            {
                // Consumption errors are swallowed so the list just loaded and its status text
                // stay in place.
                try { await _charge.ConsumeAsync("driver_manage", refKey, "加载驱动列表"); }
                catch { /* 不阻断主流程 */ }
            }
        }
        catch (Exception ex)
        {
            StatusText = $"读取失败: {ex.Message}";
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Called by the toolkit-generated ThirdPartyOnly setter, so toggling the filter refilters from
    /// _all without reloading or charging.
    /// </summary>
    partial void OnThirdPartyOnlyChanged(bool value) => ApplyFilter();

    private void ApplyFilter()
    {
        // Keeps the order of _all; with ThirdPartyOnly false every driver is shown.
        Drivers.Clear();
        foreach (var d in _all)
            if (!ThirdPartyOnly || d.IsThirdParty)
                Drivers.Add(d);
    }

    /// <summary>卸载（仅第三方）；先确认，再预扣，成功后回刷列表。</summary>
    [RelayCommand]
    private async Task UninstallAsync(DriverInfo? d)
    {
        if (d == null) return;
        // Non-third-party drivers are rejected before any prompt or charge.
        if (!d.IsThirdParty)
        {
            StatusText = "仅允许卸载第三方驱动（系统驱动请谨慎处理）";
            return;
        }
        // The destructive-action confirmation comes before the charge check, so declining here
        // never shows a charge prompt.
        var ans = MessageBox.Show(
            $"确定要卸载驱动「{d.Name}」吗？（{d.InfName}）此操作可能影响对应设备工作，且不可直接恢复。",
            "卸载驱动", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (ans != MessageBoxResult.Yes)
            return;

        var (ok, refKey) = await EnsureChargeAsync("卸载驱动 " + d.Name);
        if (!ok) return;

        IsLoading = true;
        try
        {
            StatusText = await _service.UninstallAsync(d);
            // Only a status beginning with "已卸载" removes the driver from _all; any other returned
            // message leaves the list as it was but still continues to consumption.
            if (StatusText.StartsWith("已卸载"))
                _all.Remove(d);
            ApplyFilter();
            if (refKey != null)
            {
                try { await _charge.ConsumeAsync("driver_manage", refKey, "卸载驱动"); }
                catch { /* 不阻断主流程 */ }
            }
        }
        catch (Exception ex)
        {
            StatusText = $"卸载失败: {ex.Message}";
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task BackupAsync()
    {
        // 先选目录（不扣费），成功后再预扣
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择驱动备份输出目录"
        };
        // Cancelling the folder picker returns before any charge check.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        var (ok, refKey) = await EnsureChargeAsync("备份驱动清单");
        if (!ok) return;

        IsLoading = true;
        try
        {
            var dir = await _service.BackupAsync(dialog.SelectedPath);
            // Shows the directory returned by BackupAsync rather than the selected path.
            StatusText = $"驱动清单已备份到: {dir}";
            if (refKey != null)
            {
                try { await _charge.ConsumeAsync("driver_manage", refKey, "备份驱动清单"); }
                catch { /* 不阻断主流程 */ }
            }
        }
        catch (Exception ex)
        {
            StatusText = $"备份失败: {ex.Message}";
        }
        finally { IsLoading = false; }
    }
}
