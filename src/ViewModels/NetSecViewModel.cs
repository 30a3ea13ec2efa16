/*
 * View model behind four network tools: a LAN folder share, a port-owner lookup with process kill,
 * public DNS switching, and privacy-trace cleanup. Each tool has its own status string, and the
 * asynchronous lookup and cleanup commands set the shared IsLoading flag around their service
 * call. NetSecService does the actual work, while this class validates input, asks for
 * confirmation before killing or cleaning, and turns results into status text. IsSharing is
 * computed from ShareUrl, so StartShare and StopShare raise its change notification by hand after
 * updating ShareUrl.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using System.Collections.ObjectModel;
using System.Windows;
using Forms = System.Windows.Forms;

namespace SelneRia.ViewModels;

public partial class NetSecViewModel : ObservableObject
{
    private readonly NetSecService _net;

    [ObservableProperty] private bool _isLoading;
    public bool IsSharing => !string.IsNullOrEmpty(ShareUrl);

    // ===== 局域网共享 =====
    [ObservableProperty] private string _shareDir = "";
    [ObservableProperty] private string _shareUrl = "";
    [ObservableProperty] private string _shareStatus = "选择文件夹后启动，局域网内可访问下载";

    // ===== 端口占用 =====
    [ObservableProperty] private string _portInput = "8080";
    public ObservableCollection<PortOwner> PortOwners { get; } = new();
    [ObservableProperty] private string _portStatus = "输入端口号，定位占用进程";

    // ===== DNS =====
    public string[] PublicDnsList => NetSecService.PublicDns;
    [ObservableProperty] private string _dnsPreset = NetSecService.PublicDns[0];
    [ObservableProperty] private string _dnsStatus = "选择公共 DNS 后一键设置（需管理员）";

    // ===== 隐私 =====
    public ObservableCollection<PrivacyItem> PrivacyTargets { get; } = new();
    [ObservableProperty] private string _privacyStatus = "勾选需要清理的隐私痕迹";

    public NetSecViewModel(NetSecService net)
    {
        _net = net;
        // The target list is filled once here, and CleanPrivacyAsync later reads each item's
        // IsSelected flag from these same objects.
        foreach (var p in _net.PrivacyTargets()) PrivacyTargets.Add(p);
    }

    [RelayCommand]
    private void StartShare()
    {
        // With no folder entered, a folder picker opens. Cancelling it leaves ShareDir empty and
        // returns without calling the service.
        if (string.IsNullOrWhiteSpace(ShareDir))
        {
            var dlg = new Forms.FolderBrowserDialog { Description = "选择要共享的文件夹" };
            if (dlg.ShowDialog() == Forms.DialogResult.OK) ShareDir = dlg.SelectedPath;
            else return;
        }
        if (_net.StartShare(ShareDir))
        {
            ShareUrl = _net.ShareUrl;
            ShareStatus = "已启动，局域网内访问：" + ShareUrl;
            OnPropertyChanged(nameof(IsSharing));
        }
        else ShareStatus = "启动失败：目录不存在或端口被占用";
    }

    [RelayCommand]
    private void StopShare()
    {
        _net.StopShare();
        ShareUrl = "";
        ShareStatus = "已停止共享";
        OnPropertyChanged(nameof(IsSharing));
    }

    [RelayCommand]
    private async Task FindPortAsync()
    {
        // Non-numeric input, zero and negative numbers are rejected before the previous results
        // are cleared, so the old list stays visible.
        if (!int.TryParse(PortInput, out int port) || port <= 0) { PortStatus = "请输入有效端口号"; return; }
        PortOwners.Clear();
        IsLoading = true;
        try
        {
            var owners = await _net.FindPortOwnerAsync(port);
            foreach (var o in owners) PortOwners.Add(o);
            PortStatus = owners.Count > 0 ? $"端口 {port} 被 {owners.Count} 个进程占用" : $"端口 {port} 未被占用（或未建立连接）";
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void KillPortOwner(PortOwner? owner)
    {
        if (owner == null) return;
        var r = MessageBox.Show($"确定结束进程 {owner.ProcessName} (PID {owner.Pid}) 吗？", "确认结束", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;
        // A false result from KillProcess is reported to the user as needing higher privileges.
        PortStatus = _net.KillProcess(owner.Pid) ? $"已结束进程 {owner.ProcessName} (PID {owner.Pid})" : $"结束失败：{owner.ProcessName} 需要更高权限";
    }

    [RelayCommand]
    private async Task SetDnsAsync()
    {
        var parts = DnsPreset.Split(new[] { ' ', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
        string primary = parts.Length > 0 ? parts[0] : "";
        string secondary = parts.Length > 1 ? parts[1] : primary;
        if (string.IsNullOrEmpty(primary)) { DnsStatus = "DNS 地址无效"; return; }
        DnsStatus = await _net.SetDnsAsync(primary, secondary);
    }

    [RelayCommand]
    private async Task CleanPrivacyAsync()
    {
        var categories = new List<string>();
        foreach (var p in PrivacyTargets)
            if (p.IsSelected) categories.Add(p.Name);
        if (categories.Count == 0) { PrivacyStatus = "请至少勾选一项"; return; }
        var r = MessageBox.Show($"确定清理选中的 {categories.Count} 项隐私痕迹吗？", "确认清理", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;

        PrivacyStatus = "正在清理...";
        IsLoading = true;
        try
        {
            // Progress created here posts each reported message back to the UI context, so
            // intermediate text from the service updates PrivacyStatus.
            var progress = new Progress<string>(s => PrivacyStatus = s);
            var (count, freed) = await _net.CleanPrivacyAsync(categories, progress);
            // freed is divided by 1024 twice for the MB figure; for example, 5,242,880 shows as 5
            // MB.
            PrivacyStatus = $"清理完成：处理 {count} 项，释放约 {freed / 1024 / 1024} MB";
        }
        finally { IsLoading = false; }
    }
}
