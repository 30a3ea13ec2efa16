/*
 * Backs a software manager screen. It loads installed programs from ISoftwareManagerService into
 * an observable list, uninstalls one after a ChargeGuard check, and gathers available updates into
 * a second list. Each command sets a busy flag or status text before awaiting the service.
 * Failures are reported through the status strings instead of being thrown. Uninstall reruns the
 * refresh command afterwards, and the charge is consumed only after the uninstall call returns.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class SoftwareManagerViewModel : ObservableObject
{
    private readonly ISoftwareManagerService _softwareService;
    private readonly ChargeGuard _charge;

    /// <summary>
    /// Set true for the whole of RefreshAsync and cleared in its finally block, so it ends false
    /// even when loading fails.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _statusText = "点击刷新获取已安装软件列表";
    [ObservableProperty] private InstalledSoftware? _selectedSoftware;
    [ObservableProperty] private string _selectedCategory = "全部";
    [ObservableProperty] private bool _isCheckingUpdate;
    [ObservableProperty] private string _updateStatus = "";

    public ObservableCollection<InstalledSoftware> SoftwareList { get; } = [];
    public ObservableCollection<SoftwareUpdate> Updates { get; } = [];

    public string[] Categories { get; } = ["全部", "浏览器", "办公", "开发工具", "通讯媒体", "安全防护", "系统工具", "其他"];

    public SoftwareManagerViewModel(ISoftwareManagerService softwareService, ChargeGuard charge)
    {
        _softwareService = softwareService;
        _charge = charge;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        StatusText = "正在获取已安装软件...";
        // Clearing before the await leaves the list empty if the service throws.
        SoftwareList.Clear();

        try
        {
            var apps = await _softwareService.GetInstalledSoftwareAsync();
            foreach (var app in apps)
                SoftwareList.Add(app);
            StatusText = $"共发现 {apps.Count} 个已安装软件";
        }
        catch (Exception ex)
        {
            StatusText = "获取失败: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task UninstallAsync(InstalledSoftware? software)
    {
        // An explicit argument wins over the current selection; with neither, the command returns
        // without doing anything.
        var target = software ?? SelectedSoftware;
        if (target == null) return;

        var decision = await _charge.CheckAsync("software_uninstall", "软件卸载");
        // A refusal puts the guard's message in the status text, and a message box appears only
        // when the refusal is marked Insufficient.
        if (!decision.CanUse)
        {
            StatusText = decision.Message;
            if (decision.Insufficient) MessageBox.Show(decision.Message, "葫芦币不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // When a charge is needed, any answer but Yes returns before anything is uninstalled or
        // consumed.
        if (decision.NeedCharge && MessageBox.Show(decision.Message + "\n\n是否继续？", "葫芦币消费", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // A fresh key is made for each uninstall and passed to ConsumeAsync.
        var refKey = Guid.NewGuid().ToString("N");

        try
        {
            StatusText = $"正在卸载 {target.Name}...";
            await _softwareService.UninstallAsync(target.Name);
            // Any exception from ConsumeAsync is swallowed here, so the refresh still runs and the
            // status does not report an uninstall failure.
            try { await _charge.ConsumeAsync("software_uninstall", refKey, "软件卸载"); } catch { /* 静默 */ }
            // The uninstaller has ended, so the list is read again without the removed program.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText = "卸载失败: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        IsCheckingUpdate = true;
        UpdateStatus = "正在检查更新（Edge / Firefox 官方源）...";
        Updates.Clear();

        try
        {
            var result = await _softwareService.CheckUpdatesAsync();
            foreach (var u in result.Updates)
                Updates.Add(u);
            // A single message covers an empty result, whether there is no update, no installed
            // program or an unreachable source.
            UpdateStatus = Updates.Count > 0
                ? $"发现 {Updates.Count} 个可用更新，点击下载链接前往官方页面获取"
                : "未发现更新（或软件未安装 / 官方源不可达）";
        }
        catch (Exception ex)
        {
            UpdateStatus = "检查失败: " + ex.Message;
        }
        finally
        {
            IsCheckingUpdate = false;
        }
    }
}
