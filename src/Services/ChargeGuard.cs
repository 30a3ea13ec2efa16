/*
 * Decides whether a paid operation may run, using quota data that the account service refreshes,
 * and passes the actual charge back to that service. A caller runs CheckAsync first and calls
 * ConsumeAsync only after the operation succeeds. The returned decision carries flags, the price,
 * the balance, the remaining free count and a message for the user.
 */
namespace SelneRia.Services;

/// <summary>单点判定结果</summary>
public class ChargeDecision
{
    public bool CanUse { get; set; }
    public bool NeedLogin { get; set; }
    public bool Free { get; set; }
    public bool NeedCharge { get; set; }
    public bool Insufficient { get; set; }
    public int Price { get; set; }
    public int Balance { get; set; }
    public long Remaining { get; set; }
    public string Message { get; set; } = "";
    public string OpName { get; set; } = "";
}

/// <summary>计费护栏：服务端权威判定（云控怎么配就怎么计费），本地不硬编码价格/免费额度。
/// 统一流程：调用前 CheckAsync → 服务端判定 → CanUse 则执行并 ConsumeAsync 扣费；不够则引导登录/充值。</summary>
public class ChargeGuard
{
    private readonly WelbenoAccountService _account;
    public ChargeGuard(WelbenoAccountService account) => _account = account;

    /// <summary>向服务端请求判定（实时读管理后台配置）。opName 仅用于文案。</summary>
    public async Task<ChargeDecision> CheckAsync(string resource, string opName)
    {
        var d = new ChargeDecision { OpName = opName, CanUse = false };

        // A caller who is not logged in gets NeedLogin straight away, and no refresh is attempted.
        if (!_account.IsLoggedIn)
        {
            d.NeedLogin = true;
            d.Message = "该功能需要登录葫芦中心账号（消耗葫芦币），请先登录";
            return d; // 未登录不调服务端
        }

        // 拿最新判定
        try { await _account.RefreshAsync(); } catch { d.Message = "无法连接葫芦中心，请检查网络"; return d; }
        var q = _account.QuotaFor(resource);
        // A missing or disabled quota lets the operation run as free.
        if (q == null || !q.Enabled) { d.CanUse = true; d.Free = true; d.Message = ""; return d; }  // 接口异常兜底放行；功能关闭也放行（开关已控）
        d.Remaining = q.Remaining; d.Balance = _account.Balance; d.Price = q.CoinPrice;
        if (!q.NeedCharge) { d.CanUse = true; d.Free = true; d.Message = ""; return d; }
        // A balance equal to the price is enough: balance 5 with price 5 passes with NeedCharge
        // set, while balance 4 falls through to Insufficient.
        if (_account.Balance >= q.CoinPrice) { d.CanUse = true; d.NeedCharge = true; d.Message = $"本次【{opName}】将消耗 {q.CoinPrice} 葫芦币（余额 {_account.Balance}，今日免费额度已用完）"; return d; }
        d.Insufficient = true;
        d.Message = $"葫芦币不足（余额 {_account.Balance}，本次需 {q.CoinPrice}）。请前往葫芦中心充值";
        return d;
    }

    /// <summary>真正执行成功后扣费。</summary>
    public Task<int> ConsumeAsync(string resource, string? refKey, string? memo)
        => _account.ConsumeAsync(resource, refKey, memo);
}
