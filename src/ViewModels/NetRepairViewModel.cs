/*
 * View model for one-click network repair. The repair command first asks ChargeGuard whether the
 * "net_repair" operation may run, and confirms any charge with the user. Only then does it run
 * NetRepairService, list each returned step and report the success count. The charge is recorded
 * through ConsumeAsync only after the repair call returns without throwing, using a reference key
 * made fresh for each run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using System.Collections.ObjectModel;
using System.Windows;

namespace SelneRia.ViewModels;

public partial class NetRepairViewModel : ObservableObject
{
    private readonly NetRepairService _service;
    private readonly ChargeGuard _charge;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusText = "点击「一键修复」重置常见网络问题（DNS / ARP / Winsock / TCP/IP）";

    public ObservableCollection<RepairStep> Steps { get; } = new();

    public NetRepairViewModel(NetRepairService service, ChargeGuard charge)
    {
        _service = service;
        _charge = charge;
    }

    /// <summary>
    /// Returns ok=false and no key when the check refuses use or the user declines the charge
    /// prompt. Otherwise a new GUID in "N" format (32 hex digits, no dashes) becomes the reference
    /// key that RepairAsync hands to ConsumeAsync.
    /// </summary>
    private async Task<(bool ok, string? refKey)> EnsureChargeAsync(string opName)
    {
        var d = await _charge.CheckAsync("net_repair", opName);
        if (!d.CanUse)
        {
            StatusText = d.Message;
            if (d.Insufficient) MessageBox.Show(d.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return (false, null);
        }
        if (d.NeedCharge)
        {
            var r = MessageBox.Show($"{d.Message}\n\n是否继续？", "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) { StatusText = "已取消（本次未扣费）"; return (false, null); }
        }
        return (true, Guid.NewGuid().ToString("N"));
    }

    [RelayCommand]
    private async Task RepairAsync()
    {
        var (ok, refKey) = await EnsureChargeAsync("网络修复");
        if (!ok) return;
        IsLoading = true;
        StatusText = "正在执行网络修复...";
        Steps.Clear();
        try
        {
            var results = await _service.RepairAsync();
            foreach (var r in results) Steps.Add(r);
            // If the service returns 5 steps and 4 have Success set, the status reads 成功 4/5.
            var succeeded = results.Count(s => s.Success);
            StatusText = $"修复完成：成功 {succeeded}/{results.Count}（重置类操作需管理员权限，完成后建议重启电脑）";
            if (refKey != null)
            {
                // A failure to record the charge is ignored, so it cannot replace a completed
                // repair's summary with the failure message from the outer catch.
                try { await _charge.ConsumeAsync("net_repair", refKey, "网络修复"); } catch { }
            }
        }
        catch (Exception ex) { StatusText = "修复失败: " + ex.Message; }
        finally { IsLoading = false; }
    }
}
