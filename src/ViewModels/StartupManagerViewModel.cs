/*
 * Loads the system startup entries into Items and runs disable, enable, delete, add and set-delay
 * operations on them, each gated by a coin charge check. Every write command follows the same
 * order: reject missing input, call EnsureChargeAsync to get a reference key, call the service,
 * consume the charge with that key only after the service call returned, then reload the list
 * through RefreshAsync. An UnauthorizedAccessException becomes an administrator-permission message
 * and any other exception a failure message, and neither path consumes the charge. DelaySeconds is
 * the shared input for both adding and re-delaying an entry.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

/// <summary>
/// 启动项管理的 ViewModel：列出系统启动项，支持禁用/启用/删除。
/// </summary>
public partial class StartupManagerViewModel : ObservableObject
{
    private readonly IStartupManagerService _startupService;
    private readonly ChargeGuard _charge;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = "点击刷新获取系统启动项";
    /// <summary>启动项的延迟秒数（0 表示立即启动）。</summary>
    [ObservableProperty] private int _delaySeconds;
    /// <summary>当前在列表中选中的启动项。</summary>
    [ObservableProperty] private StartupItem? _selectedItem;

    public StartupManagerViewModel(IStartupManagerService startupService, ChargeGuard charge)
    {
        _startupService = startupService;
        _charge = charge;
    }

    /// <summary>统一的葫芦币扣费入口。</summary>
    private async Task<(bool ok, string? refKey)> EnsureChargeAsync(string opName)
    {
        // Asks the guard whether the "startup_write" feature may run; the operation name carries
        // the entry name, e.g. "禁用启动项 " plus the item's Name.
        var decision = await _charge.CheckAsync("startup_write", opName);
        // When use is refused the message goes to the status line, and a warning dialog is shown
        // only when the refusal is due to an insufficient balance.
        if (!decision.CanUse)
        {
            StatusText = decision.Message;
            if (decision.Insufficient)
                MessageBox.Show(decision.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (false, null);
        }

        // A paid use requires explicit confirmation; answering No returns without a key, so the
        // caller stops before touching the service.
        if (decision.NeedCharge)
        {
            var confirm = MessageBox.Show(decision.Message + "\n\n是否继续？",
                "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                StatusText = "已取消（本次未扣费）";
                return (false, null);
            }
        }

        // Each successful check gets its own 32-hex-digit key with no hyphens, which the caller
        // later passes to ConsumeAsync to commit this charge.
        return (true, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// 刷新启动项列表
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        StatusText = "正在读取启动项...";
        try
        {
            // The list is cleared only after the fetch succeeded, so a failed read keeps the
            // previous entries on screen.
            var items = await _startupService.GetStartupItemsAsync();
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            StatusText = $"共发现 {items.Count} 个启动项";
        }
        catch (Exception ex)
        {
            StatusText = "读取失败: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// 禁用选中的启动项
    /// </summary>
    [RelayCommand]
    private async Task DisableAsync(StartupItem? item)
    {
        // Nothing is shown or charged when no entry is passed.
        if (item == null) return;   // 未选中时直接返回，避免扣费后空转

        var (ok, refKey) = await EnsureChargeAsync("禁用启动项 " + item.Name);
        if (!ok) return;

        try
        {
            await _startupService.DisableAsync(item);
            StatusText = "已禁用启动项: " + item.Name;
            // Consumption is attempted only after the service call completed, and any exception
            // from it is ignored so the operation still counts as done.
            if (refKey != null) try { await _charge.ConsumeAsync("startup_write", refKey, "禁用启动项"); } catch { }
            // The refresh replaces the success message with its own count message, and it catches
            // its own errors, so a failed reload never reaches the catches below.
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            // No charge is consumed here because ConsumeAsync is only reached after a successful
            // service call.
            StatusText = "需要管理员权限才能修改系统级启动项: " + item.Name;
        }
        catch (Exception ex)
        {
            StatusText = "禁用失败: " + ex.Message;
        }
    }

    /// <summary>
    /// 启用选中的启动项
    /// </summary>
    [RelayCommand]
    private async Task EnableAsync(StartupItem? item)
    {
        if (item == null) return;

        var (ok, refKey) = await EnsureChargeAsync("启用启动项 " + item.Name);
        if (!ok) return;

        try
        {
            await _startupService.EnableAsync(item);
            StatusText = "已启用启动项: " + item.Name;
            if (refKey != null) try { await _charge.ConsumeAsync("startup_write", refKey, "启用启动项"); } catch { }
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = "需要管理员权限才能修改系统级启动项: " + item.Name;
        }
        catch (Exception ex)
        {
            StatusText = "启用失败: " + ex.Message;
        }
    }

    /// <summary>
    /// 删除选中的启动项
    /// </summary>
    [RelayCommand]
    private async Task DeleteAsync(StartupItem? item)
    {
        if (item == null) return;

        var (ok, refKey) = await EnsureChargeAsync("删除启动项 " + item.Name);
        if (!ok) return;

        try
        {
            await _startupService.DeleteAsync(item);
            StatusText = "已删除启动项: " + item.Name;
            if (refKey != null) try { await _charge.ConsumeAsync("startup_write", refKey, "删除启动项"); } catch { }
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = "需要管理员权限才能删除系统级启动项: " + item.Name;
        }
        catch (Exception ex)
        {
            StatusText = "删除失败: " + ex.Message;
        }
    }

    /// <summary>
    /// 添加一个新的开机自启动项。
    /// <para>可选自启动延迟：在 <see cref="DelaySeconds"/> 中设置秒数。</para>
    /// </summary>
    [RelayCommand]
    private async Task AddStartupAsync(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;   // 未选择文件：直接返回（不扣费）
        // The display name is the file name without its extension, e.g. "tool.exe" gives "tool".
        var name = Path.GetFileNameWithoutExtension(filePath);

        var (ok, refKey) = await EnsureChargeAsync("添加开机自启 " + name);
        if (!ok) return;

        try
        {
            // DelaySeconds is read at call time; 0 adds the entry without a delay, and the status
            // text below branches on the same value.
            await _startupService.AddAsync(filePath, name, DelaySeconds);
            StatusText = DelaySeconds > 0
                ? $"已添加开机自启（延迟 {DelaySeconds} 秒）: {name}"
                : "已添加开机自启: " + name;
            if (refKey != null) try { await _charge.ConsumeAsync("startup_write", refKey, "添加开机自启"); } catch { }
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = "需要管理员权限才能添加系统级启动项: " + name;
        }
        catch (Exception ex)
        {
            StatusText = "添加失败: " + ex.Message;
        }
    }

    /// <summary>
    /// 设置选中启动项的自启动延迟（秒）。
    /// </summary>
    [RelayCommand]
    private async Task SetDelayAsync(StartupItem? item)
    {
        // Both precondition checks run before the charge check, so the user is never asked to pay
        // for an entry that cannot take a delay.
        if (item == null) { StatusText = "请先选择要设置延迟的启动项"; return; }   // 未选中直接返回（不扣费）
        if (!item.IsEnabled) { StatusText = "该项已禁用，需先启用后才能设置延迟: " + item.Name; return; }   // 禁用态不可设延迟（不扣费）

        var (ok, refKey) = await EnsureChargeAsync("设置延迟启动 " + item.Name);
        if (!ok) return;

        try
        {
            await _startupService.SetDelayAsync(item, DelaySeconds);
            StatusText = DelaySeconds > 0
                ? $"已设置延迟 {DelaySeconds} 秒: {item.Name}"
                : "已取消延迟启动: " + item.Name;
            if (refKey != null) try { await _charge.ConsumeAsync("startup_write", refKey, "设置延迟启动"); } catch { }
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = "需要管理员权限才能修改系统级启动项: " + item.Name;
        }
        catch (Exception ex)
        {
            StatusText = "设置延迟失败: " + ex.Message;
        }
    }

    /// <summary>
    /// 打开选中启动项所在的位置。
    /// </summary>
    [RelayCommand]
    private void OpenLocation(StartupItem? item)
    {
        if (item == null) return;
        // Opening the location skips both charging and exception handling, so service errors
        // propagate to the command.
        _startupService.OpenLocation(item);
    }

    /// <summary>启动项列表</summary>
    public ObservableCollection<StartupItem> Items { get; } = new();
}
