/*
 * Lists running processes and system services and lets the user kill a process or start, stop or
 * restart a service, with each action gated by ChargeGuard. Each action command takes its target
 * from the command parameter or the current selection. It then asks ChargeGuard through
 * EnsureChargeAsync whether the action may run and whether to confirm a fee, performs the action,
 * calls ConsumeAsync with the reference key, and reloads both lists through RefreshAsync.
 * Processes, Services and StatusText are the state the view binds to, and StatusText reports every
 * outcome, failures included, so no exception leaves a command.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class ProcessServiceViewModel : ObservableObject
{
    private readonly IProcessManagerService _processService;
    private readonly IServiceManagerService _serviceService;
    /// <summary>
    /// Used twice per action under the "proc_control" key: CheckAsync before the action runs, and
    /// ConsumeAsync only after the action has returned normally.
    /// </summary>
    private readonly ChargeGuard _charge;

    public ObservableCollection<ProcessInfo> Processes { get; } = new();
    public ObservableCollection<ServiceInfo> Services { get; } = new();

    /// <summary>
    /// Set only inside RefreshAsync; the action commands show as busy only during the reload they
    /// trigger.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private ProcessInfo? _selectedProcess;
    [ObservableProperty] private ServiceInfo? _selectedService;

    public ProcessServiceViewModel(IProcessManagerService processService, IServiceManagerService serviceService, ChargeGuard charge)
    {
        _processService = processService;
        _serviceService = serviceService;
        _charge = charge;
    }

    /// <summary>葫芦币检查并弹窗确认。返回 (是否可执行, 用于计费的 ref)。</summary>
    private async Task<(bool ok, string? refKey)> EnsureChargeAsync(string opName)
    {
        // Three outcomes. If CanUse is false, the command stops with the message and shows a
        // warning box only when the balance is insufficient. If NeedCharge is true, the user is
        // asked Yes/No. Otherwise the action proceeds with no prompt, and declining returns before
        // anything is charged.
        var d = await _charge.CheckAsync("proc_control", opName);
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
        // A fresh GUID in the "N" format (32 hex digits, no hyphens) becomes the reference later
        // passed to ConsumeAsync, so each approved action gets its own key.
        return (true, Guid.NewGuid().ToString("N"));
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        StatusText = "正在读取进程与服务...";
        try
        {
            // Processes is replaced before services are read, so if GetServicesAsync throws,
            // Processes already holds the new list while Services keeps the old one and StatusText
            // reports the failure.
            var procs = await _processService.GetProcessesAsync();
            Processes.Clear();
            foreach (var p in procs) Processes.Add(p);

            var svcs = await _serviceService.GetServicesAsync();
            Services.Clear();
            foreach (var s in svcs) Services.Add(s);

            StatusText = $"共 {Processes.Count} 个进程，{Services.Count} 个服务";
        }
        catch (Exception ex)
        {
            StatusText = $"读取失败: {ex.Message}";
        }
        finally
        {
            // Reset in finally so the busy state also clears after a failed read.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task KillProcessAsync(ProcessInfo? process)
    {
        // An explicit command parameter wins over the selection; with neither, the command returns
        // before any charge check or dialog.
        ProcessInfo? target = process ?? SelectedProcess;
        if (target == null) return;
        var (ok, refKey) = await EnsureChargeAsync($"结束进程 {target.Name}");
        if (!ok) return;
        try
        {
            await _processService.KillProcessAsync(target);
            StatusText = $"已结束进程: {target.Name} (PID {target.Pid})";
            // Consumption runs only after the kill returned normally, so a failed kill is never
            // billed; errors from ConsumeAsync are swallowed so they cannot turn a completed kill
            // into a reported failure.
            if (refKey != null) { try { await _charge.ConsumeAsync("proc_control", refKey, "结束进程"); } catch { } }
            // RefreshAsync overwrites StatusText with the new counts, so the success text above
            // shows only while the reload runs; RefreshAsync catches its own errors, so they never
            // reach the handlers below.
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            // Caught ahead of the general handler because it is the more specific type; nothing is
            // consumed on this path.
            StatusText = $"需要管理员权限结束进程: {target.Name}";
        }
        catch (Exception ex)
        {
            StatusText = $"结束失败: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task StartServiceAsync(ServiceInfo? service)
    {
        // Same flow as KillProcessAsync: resolve the target, check the charge, run the action,
        // consume on success, then reload.
        ServiceInfo? target = service ?? SelectedService;
        if (target == null) return;
        var (ok, refKey) = await EnsureChargeAsync($"启动服务 {target.DisplayName}");
        if (!ok) return;
        try
        {
            await _serviceService.StartAsync(target);
            StatusText = $"已启动服务: {target.DisplayName}";
            if (refKey != null) { try { await _charge.ConsumeAsync("proc_control", refKey, "启动服务"); } catch { } }
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = $"需要管理员权限启动服务: {target.DisplayName}";
        }
        catch (Exception ex)
        {
            StatusText = $"启动失败: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task StopServiceAsync(ServiceInfo? service)
    {
        ServiceInfo? target = service ?? SelectedService;
        if (target == null) return;
        var (ok, refKey) = await EnsureChargeAsync($"停止服务 {target.DisplayName}");
        if (!ok) return;
        try
        {
            await _serviceService.StopAsync(target);
            StatusText = $"已停止服务: {target.DisplayName}";
            if (refKey != null) { try { await _charge.ConsumeAsync("proc_control", refKey, "停止服务"); } catch { } }
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = $"需要管理员权限停止服务: {target.DisplayName}";
        }
        catch (Exception ex)
        {
            StatusText = $"停止失败: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task RestartServiceAsync(ServiceInfo? service)
    {
        ServiceInfo? target = service ?? SelectedService;
        if (target == null) return;
        var (ok, refKey) = await EnsureChargeAsync($"重启服务 {target.DisplayName}");
        if (!ok) return;
        try
        {
            await _serviceService.RestartAsync(target);
            StatusText = $"已重启服务: {target.DisplayName}";
            if (refKey != null) { try { await _charge.ConsumeAsync("proc_control", refKey, "重启服务"); } catch { } }
            await RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            StatusText = $"需要管理员权限重启服务: {target.DisplayName}";
        }
        catch (Exception ex)
        {
            StatusText = $"重启失败: {ex.Message}";
        }
    }
}
