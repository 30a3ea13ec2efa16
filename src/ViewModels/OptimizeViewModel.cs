/*
 * Backs a health-check and optimization screen by forwarding user commands to OptimizeService and
 * IStartupManagerService, then copying their results into bindable properties and collections. A
 * scan replaces Items and sets Score, Rating and Status. Startup advice loads once at construction
 * and reloads after each disable. Status is shared by every command, so whichever finishes last
 * decides the message shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class OptimizeViewModel : ObservableObject
{
    private readonly OptimizeService _opt;
    private readonly IStartupManagerService _startup;

    public ObservableCollection<HealthItem> Items { get; } = new();

    [ObservableProperty]
    private bool _isScanning;

    [ObservableProperty]
    private int _score;

    [ObservableProperty]
    private string _rating = "—";

    [ObservableProperty]
    private string _status = "点击「一键体检」评估电脑健康状况";

    public ObservableCollection<StartupAdvice> StartupAdvice { get; } = new();

    public OptimizeViewModel(OptimizeService opt, IStartupManagerService startup)
    {
        _opt = opt;
        _startup = startup;
        // Not awaited, so the constructor returns before StartupAdvice fills; exceptions are
        // caught inside that method and reported through Status.
        _ = RefreshStartupAdviceAsync();
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Ignores a second scan request while one is running; the finally block resets the flag
        // even when the scan throws.
        if (IsScanning) return;
        IsScanning = true;
        Status = "正在体检...";
        try
        {
            var report = await _opt.ScanHealthAsync();
            // Items is cleared only after the scan returns, so a failed scan leaves the previous
            // results on screen.
            Items.Clear();
            foreach (var item in report.Items)
                Items.Add(item);
            Score = report.TotalScore;
            Rating = report.Rating;
            Status = $"体检完成，健康评分 {report.TotalScore}（{report.Rating}）";
        }
        catch (Exception ex)
        {
            Status = "体检失败: " + ex.Message;
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void CleanMemory()
    {
        Status = "正在释放内存缓存...";
        var n = _opt.CleanMemory();
        Status = $"已释放 {n} 个进程的工作集缓存";
    }

    [RelayCommand]
    private void CreateRestore()
    {
        // The service reports success only as a bool, so any false result gets the same message.
        Status = _opt.CreateRestorePoint("葫芦电脑工具优化前")
            ? "已创建系统还原点"
            : "创建失败：需要管理员权限或系统保护未开启";
    }

    [RelayCommand]
    private void OpenRestore() => _opt.OpenRestore();

    [RelayCommand]
    private async Task RefreshStartupAdviceAsync()
    {
        try
        {
            var list = await _opt.GetStartupAdviceAsync();
            StartupAdvice.Clear();
            foreach (var a in list)
                StartupAdvice.Add(a);
            Status = $"启动项分析完成，共 {list.Count} 项建议";
        }
        catch (Exception ex)
        {
            Status = "分析失败: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task DisableAdviceAsync(StartupAdvice? advice)
    {
        // A null command parameter is ignored without any prompt.
        if (advice == null) return;
        var r = MessageBox.Show(
            $"确定禁用启动项「{advice.Item.Name}」吗？",
            "确认禁用",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;
        try
        {
            await _startup.DisableAsync(advice.Item);
            // Reloads advice so the list reflects the disabled item; if DisableAsync throws, the
            // reload is skipped.
            await RefreshStartupAdviceAsync();
        }
        catch (Exception ex)
        {
            Status = "禁用失败: " + ex.Message;
        }
    }
}
