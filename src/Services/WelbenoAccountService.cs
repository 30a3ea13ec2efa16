/*
 * Holds the signed-in account for the central service as observable properties that the UI binds
 * to. A session is restored at construction from a saved token, or started by the scan flow, which
 * returns an authorization URL and polls the service until a token arrives. Either path ends in
 * LoginByJwtAsync. That method verifies the token, fills in the profile, saves the token,
 * refreshes balance and quotas, stops polling and raises LoginCompleted. ConsumeAsync records
 * usage against the server and refreshes the cached state. Logout clears all of this and deletes
 * the saved token.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelneRia.Services;

/// <summary>葫芦中心账号与计量：扫码登录、余额/配额、消费记录。</summary>
public partial class WelbenoAccountService : ObservableObject
{
    private readonly IWelbenoCenterService _center;
    private readonly string _dataDir;   // %LOCALAPPDATA%\SelneRia

    public string Product => "selneria";        // 葫芦中心里的商品/应用标识
    public string DeviceId { get; }                   // 本机设备标识

    [ObservableProperty] private bool _isLoggedIn;     // 绑定：未登录显示"去登录"，已登录显示个人中心
    [ObservableProperty] private string _username = ""; // 中心账号登录名（绑定）
    [ObservableProperty] private string _nickname = "";  // 用户昵称（绑定）
    [ObservableProperty] private int _userId;            // 中心用户ID
    [ObservableProperty] private int _balance;           // 葫芦币余额（绑定）
    /// <summary>A fresh copy at each read, so a raised change makes the bound usage panel show the new rows.</summary>
    public IReadOnlyList<WelbenoQuota> Quotas => _quotas.ToArray();   // 免费配额（用量面板）
    [ObservableProperty] private string _statusText = "未登录葫芦中心账号"; // 绑定

    /// <summary>
    /// The two display strings are computed and raise no notifications of their own, so the methods
    /// that change the underlying values call OnPropertyChanged for them explicitly.
    /// </summary>
    public string BalanceDisplay => IsLoggedIn ? $"{Balance} 葫芦币" : "—";
    public string UserDisplay => IsLoggedIn ? (string.IsNullOrEmpty(Nickname) ? Username : Nickname) : "未登录";

    public event Action? LoginCompleted;              // 登录成功事件

    /// <summary>
    /// Set only after the server has accepted the token. RefreshAsync does nothing while this is
    /// empty.
    /// </summary>
    private string _jwt = "";                         // JWT 登录态
    private readonly List<WelbenoQuota> _quotas = new();
    /// <summary>
    /// Holds the cancellation for the one running token poll. A new scan replaces it, and
    /// CancelScan stops it.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public WelbenoAccountService(IWelbenoCenterService center)
    {
        _center = center;
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneRia");
        Directory.CreateDirectory(_dataDir);
        // The device id has to be loaded before the restore starts, because the restored login
        // goes on to RefreshAsync, which sends DeviceId.
        DeviceId = LoadOrCreateDeviceId();
        // 恢复记住的登录
        _ = RestoreLoginAsync();
    }

    /// <summary>
    /// Reuses the stored id when the file holds non-blank text. Otherwise it writes a new
    /// 32-character GUID in "N" format and returns it.
    /// </summary>
    private string LoadOrCreateDeviceId()
    {
        var file = Path.Combine(_dataDir, "device_id");
        if (File.Exists(file))
        {
            var id = File.ReadAllText(file).Trim();
            if (!string.IsNullOrEmpty(id)) return id;
        }
        var newId = Guid.NewGuid().ToString("N");
        File.WriteAllText(file, newId);
        return newId;
    }

    /// <summary>
    /// Runs without being awaited from the constructor. A missing or empty token file leaves the
    /// account signed out, and so does a failed verify.
    /// </summary>
    private async Task RestoreLoginAsync()
    {
        var tokenFile = Path.Combine(_dataDir, "welbeno_token");
        if (!File.Exists(tokenFile)) return;
        var jwt = File.ReadAllText(tokenFile).Trim();
        if (jwt == "") return;
        try { await LoginByJwtAsync(jwt); }
        catch { /* 登录已过期、保持未登录 */ }
    }

    /// <summary>登录成功（扫码 / jwt 免登录）。</summary>
    public async Task<bool> LoginByJwtAsync(string jwt)
    {
        jwt = jwt.Trim();
        if (jwt == "") return false;
        var r = await _center.PostAsync("user/verify", new { welbeno_token = jwt });
        // Anything other than an explicit true "ok" returns false and leaves all account state
        // unchanged.
        if (r["ok"]?.GetValue<bool>() != true) return false;

        var u = r["user"]?.AsObject();
        UserId = u?["id"]?.GetValue<int>() ?? 0;
        Username = u?["username"]?.GetValue<string>() ?? "";
        Nickname = u?["nickname"]?.GetValue<string>() ?? "";
        Balance = r["balance"]?.GetValue<int>() ?? 0;
        _jwt = jwt;

        // 记住登录
        File.WriteAllText(Path.Combine(_dataDir, "welbeno_token"), jwt);

        // IsLoggedIn and _jwt have to be set before the refresh, because RefreshAsync returns at
        // once unless both are set.
        IsLoggedIn = true;
        StatusText = $"已登录：{UserDisplay}";
        await RefreshQuotasAsync();
        // Stops any scan poll still running, since the session now exists.
        CancelScan();
        LoginCompleted?.Invoke();
        return true;
    }

    /// <summary>刷新账号状态（余额 + 免费配额用量）。</summary>
    public async Task RefreshAsync()
    {
        if (!IsLoggedIn || _jwt == "") return;
        var r = await _center.PostAsync("auth/check", new { welbeno_token = _jwt, app = Product, device_id = DeviceId });
        if (r["ok"]?.GetValue<bool>() != true) return;
        // A response without a balance keeps the previous value.
        Balance = r["balance"]?.GetValue<int>() ?? Balance;
        // The quota list is replaced only when the response carries an array. Entries that are not
        // JSON objects are skipped, and missing fields take the same defaults as WelbenoQuota.
        var arr = r["quotas"]?.AsArray();
        if (arr != null)
        {
            _quotas.Clear();
            foreach (var n in arr)
            {
                if (n is not JsonObject o) continue;
                _quotas.Add(new WelbenoQuota
                {
                    Resource = o["resource"]?.GetValue<string>() ?? "",
                    Unit = o["unit"]?.GetValue<string>() ?? "次",
                    Cycle = o["cycle"]?.GetValue<string>() ?? "day",
                    CycleKey = o["cycle_key"]?.GetValue<string>() ?? "",
                    Free = o["free"]?.GetValue<long>() ?? 0,
                    Used = o["used"]?.GetValue<long>() ?? 0,
                    Remaining = o["remaining"]?.GetValue<long>() ?? 0,
                    Over = o["over"]?.GetValue<long>() ?? 0,
                    CoinPrice = o["coin_price"]?.GetValue<int>() ?? 0,
                    Enabled = o["enabled"]?.GetValue<bool>() ?? false,
                });
            }
        }
        OnPropertyChanged(nameof(BalanceDisplay));
        OnPropertyChanged(nameof(UserDisplay));
        // Quotas returns a fresh array on each read, so this notification makes bound views pick
        // up the rebuilt list.
        OnPropertyChanged(nameof(Quotas));
        StatusText = $"已登录：{UserDisplay}";
    }
    private Task RefreshQuotasAsync() => RefreshAsync();

    /// <summary>取某配额计数器。</summary>
    public WelbenoQuota? QuotaFor(string resource) => _quotas.FirstOrDefault(q => q.Resource == resource);

    /// <summary>记录一次消费。返回扣后余额。需已登录。</summary>
    public async Task<int> ConsumeAsync(string resource, string refKey, string memo)
    {
        // The request identifies the user by UserId rather than by the token and always sends a
        // single unit. When signed out, UserId is 0.
        var r = await _center.PostAsync("quota/record", new
        {
            user_id = UserId, resource, units = 1, reference = refKey, memo
        });
        // A refused record is raised as WelbenoCenterException with the server's message, or a
        // default text, and code 400.
        if (r["ok"]?.GetValue<bool>() != true)
            throw new WelbenoCenterException(r["msg"]?.GetValue<string>() ?? "扣费失败", 400);
        Balance = r["balance"]?.GetValue<int>() ?? Balance;
        OnPropertyChanged(nameof(BalanceDisplay));
        await RefreshQuotasAsync();
        return Balance;
    }

    // ---------- 扫码 / 授权登录 ----------

    /// <summary>开始扫码/授权登录：返回授权页 URL；同时轮询 token。</summary>
    public Task<string> StartScanLoginAsync()
    {
        // Cancelling first keeps at most one poll running per service.
        CancelScan();
        // The random state ties this attempt together: it goes into the callback address and into
        // every poll request.
        var state = Guid.NewGuid().ToString("N");
        var back = "https://www.member-portal.example/center/?r=oauth_cb&state=" + state;
        // The callback address carries its own query string, so it is escaped before being
        // embedded as a parameter.
        var url = "https://www.member-portal.example/center/?r=auth&product=" + Product + "&back=" + Uri.EscapeDataString(back);
        StatusText = "等待扫码/授权登录...";

        _scanCts = new CancellationTokenSource();
        // The poll is not awaited, so the URL is returned at once while polling continues in the
        // background.
        _ = PollTokenAsync(state, _scanCts.Token);
        return Task.FromResult(url);
    }

    private async Task PollTokenAsync(string state, CancellationToken ct)
    {
        // With a 1.5 s wait before each request, the five-minute window allows about 200 polls.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            // The delay sits outside the try, so cancelling the token ends the loop by an
            // exception here rather than by the loop condition.
            await Task.Delay(1500, ct).ConfigureAwait(false);
            // A WelbenoCenterException stops polling for good. Any other exception is treated as
            // transient, and the loop tries again.
            try
            {
                var r = await _center.PostAsync("auth/poll", new { state, app = Product }).ConfigureAwait(false);
                if (r["ok"]?.GetValue<bool>() == true && r.TryGetPropertyValue("welbeno_token", out var tk))
                {
                    var jwt = tk?.GetValue<string>() ?? "";
                    if (!string.IsNullOrEmpty(jwt))
                    {
                        await LoginByJwtAsync(jwt).ConfigureAwait(false);
                        return;
                    }
                }
            }
            catch (WelbenoCenterException) { return; } // 失败 → 停止轮询
            catch { /* 网络瞬断：忽略继续 */ }
        }
        // The timeout message is shown only when polling ran out on its own, not when it was
        // cancelled or a login succeeded.
        if (!ct.IsCancellationRequested && !IsLoggedIn)
            StatusText = "登录超时，请重新尝试";
    }

    private void CancelScan()
    {
        // Any exception from Cancel is swallowed, and the field is cleared either way.
        try { _scanCts?.Cancel(); } catch { }
        _scanCts = null;
    }

    /// <summary>退出登录。</summary>
    public void Logout()
    {
        // Cancelling first stops a pending poll from signing the user back in after the state is
        // cleared.
        CancelScan();
        _jwt = "";
        IsLoggedIn = false;
        Username = "";
        Nickname = "";
        UserId = 0;
        Balance = 0;
        _quotas.Clear();
        OnPropertyChanged(nameof(Quotas));
        StatusText = "未登录葫芦中心账号";
        // A token file that cannot be deleted is ignored, so it may restore the session at the
        // next start.
        try { var f = Path.Combine(_dataDir, "welbeno_token"); if (File.Exists(f)) File.Delete(f); } catch { }
        OnPropertyChanged(nameof(BalanceDisplay));
        OnPropertyChanged(nameof(UserDisplay));
    }

    // ---------- 跳转 URL ----------
    public string WalletUrl => "https://www.member-portal.example/center/?r=wallet";
    public string LoginUrl => "https://www.member-portal.example/center/?r=login";
    public string CenterUrl => "https://www.member-portal.example/center/";
    public string CheckinUrl => "https://www.member-portal.example/center/?r=checkin";
}
