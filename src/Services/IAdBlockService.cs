namespace SelneRia.Services;

/// <summary>一条广告拦截规则：Pattern 如 "*.doubleclick.net"，启用时写入 hosts。</summary>
public class AdBlockRule
{
    /// <summary>
    /// Unique per rule by default, because removing and toggling find a rule by Id and the default
    /// rules set none.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}

public interface IAdBlockService
{
    Task<bool> IsEnabledAsync();
    Task EnableAsync();
    Task DisableAsync();
    Task<List<AdBlockRule>> GetRulesAsync();
    Task AddRuleAsync(AdBlockRule rule);
    Task RemoveRuleAsync(string ruleId);
    Task SetRuleEnabledAsync(string ruleId, bool enabled);
    Task<int> GetBlockedCountAsync();
    Task<AdBlockStats> GetStatsAsync();
    Task<string> BackupHostsAsync(string? backupPath = null);
    Task RestoreHostsAsync(string? backupPath = null);
    Task<string> ExportRulesAsync(string path);
    Task<int> ImportRulesAsync(string path);
}
