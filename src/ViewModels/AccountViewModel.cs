/*
 * Backs the account page: it exposes the account service and a fixed list of product cards, and
 * its commands start a scan login, refresh, log out or open the wallet and login pages in the
 * default browser. Each command reports its outcome by rewriting LoginHint. The async commands
 * catch any exception and put its message in the hint, so a failure never leaves a stale success
 * message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using System.Diagnostics;

namespace SelneRia.ViewModels;

public partial class AccountViewModel : ObservableObject
{
    private readonly WelbenoAccountService _account;
    private readonly ChargeGuard _charge;

    public WelbenoAccountService Account => _account;
    public IReadOnlyList<WelbenoProduct> Products { get; }

    [ObservableProperty] private string _loginHint =
        "扫码/令牌登录：打开葫芦中心授权，登录后自动绑定本机";

    public AccountViewModel(WelbenoAccountService account, ChargeGuard charge)
    {
        _account = account;
        _charge = charge;
        // Runs whenever the service raises LoginCompleted and overwrites whatever hint an earlier
        // command left.
        _account.LoginCompleted += () => LoginHint = "登录成功！可在各高级功能中消耗葫芦币。";

        // Built once per view model and enumerated in this order; nothing adds or removes cards
        // later.
        Products = new List<WelbenoProduct>
        {
            new() { Icon = "🌰", Name = "葫芦中心", Tag = "WelbenoCenter",
                Desc = "统一 WelbenoID 与葫芦币：登录、钱包、每日签到、订单与权益全在这。",
                Feats = new[] { "一个账号通行全体系", "葫芦币充值 / 签到", "权益与流水透明" },
                Url = "https://www.suite.example/center/" },
            new() { Icon = "☁️", Name = "葫芦云盘", Tag = "HLCD",
                Desc = "网页版私有云盘与协同办公：上传、整理、分享、在线预览。",
                Feats = new[] { "数百种格式在线预览", "私有化部署", "零广告" },
                Url = "https://cloud.suite.example/" },
            new() { Icon = "🧲", Name = "葫芦隧道", Tag = "WelbenoTunnel",
                Desc = "内网穿透：把本机服务安全暴露到公网，随时远程访问。（原 MRMagnet）",
                Feats = new[] { "TCP / HTTP 隧道", "动态域名", "访问鉴权" },
                Url = "https://updata.suite.example/WelbenoTunnel/Windows/Client/" },
            new() { Icon = "🖥️", Name = "葫芦远程宝", Tag = "Remote",
                Desc = "远程桌面：随时随地远程控制这台电脑。",
                Feats = new[] { "设备台数额度内免费", "触屏优化", "安全连接" },
                Url = "https://remote.suite.example/" },
            new() { Icon = "🎵", Name = "葫芦听歌", Tag = "Music",
                Desc = "无广告在线音乐，插件驱动，曲库随心。",
                Feats = new[] { "无广告", "插件驱动", "安卓端" },
                Url = "https://www.suite.example/music/" },
            new() { Icon = "🔮", Name = "紫微斗数", Tag = "Ziwei",
                Desc = "免费在线排盘：排盘、合盘、择吉择日一应俱全。",
                Feats = new[] { "在线排盘 + 合盘", "择吉择日", "古籍检索" },
                Url = "https://ziwei.suite.example/" },
        };
    }

    [RelayCommand]
    private async Task StartLoginAsync()
    {
        try
        {
            // The service supplies the login URL. The success hint is set only after the browser
            // has launched, so a throw from either step lands in the catch instead.
            OpenBrowser(await _account.StartScanLoginAsync());
            LoginHint = "已打开葫芦中心登录页面，登录并授权后请返回本应用";
        }
        catch (Exception ex) { LoginHint = "启动扫码登录失败：" + ex.Message; }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            await _account.RefreshAsync();
            // Login state is read after the refresh, so the balance appears only while the service
            // still reports a session.
            LoginHint = _account.IsLoggedIn ? $"已刷新：余额 {_account.Balance} 葫芦币" : "未登录";
        }
        catch (Exception ex) { LoginHint = "刷新失败：" + ex.Message; }
    }

    [RelayCommand]
    private void Logout()
    {
        // No try/catch here, so an exception from Logout propagates to the command.
        _account.Logout();
        LoginHint = "已退出登录";
    }

    [RelayCommand]
    private void OpenWallet() => OpenBrowser(_account.WalletUrl);

    [RelayCommand]
    private void OpenLogin() => OpenBrowser(_account.LoginUrl);

    /// <summary>
    /// UseShellExecute must be true so the shell hands the URL to its default handler. Without it,
    /// Process.Start would try to run the URL as an executable.
    /// </summary>
    private static void OpenBrowser(string url) =>
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
}
