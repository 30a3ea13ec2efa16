/*
 * Holds the state and commands behind the ad-blocking screen and passes each user action on to
 * IAdBlockService. Loading starts in the constructor without being awaited, so the properties fill
 * in after the view model already exists. Every action that changes rules or the enabled state
 * ends with RefreshStatsAsync, and UpdateStatusText runs after it because the status text is built
 * from the counts that RefreshStatsAsync sets. Turning blocking on goes through ChargeGuard first:
 * it checks, may ask the user to confirm, and records the charge only after the service has
 * enabled blocking.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels;

public partial class AdBlockViewModel : ObservableObject
{
    private readonly IAdBlockService _adBlockService;
    /// <summary>
    /// Decides whether enabling may proceed and whether it costs anything; it is only used on the
    /// enable path, so disabling is never charged.
    /// </summary>
    private readonly ChargeGuard _charge;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private int _blockedCount;

    [ObservableProperty]
    private int _ruleCount;

    [ObservableProperty]
    private int _enabledRuleCount;

    [ObservableProperty]
    private int _hostsEntryCount;

    [ObservableProperty]
    private string _statusText = "广告拦截未启用";

    public ObservableCollection<AdBlockRule> Rules { get; } = new();

    public AdBlockViewModel(IAdBlockService adBlockService, ChargeGuard charge)
    {
        _adBlockService = adBlockService;
        _charge = charge;
        // Discarding the task lets construction finish at once, so IsLoading is true until the
        // service calls return.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            IsEnabled = await _adBlockService.IsEnabledAsync();
            var rules = await _adBlockService.GetRulesAsync();
            // Clears before adding, so calling this again (as ImportRulesAsync does) replaces the
            // list instead of appending duplicates.
            Rules.Clear();
            foreach (var r in rules) Rules.Add(r);
            await RefreshStatsAsync();
            UpdateStatusText();
        }
        finally
        {
            // In finally, so the loading flag resets even when a service call throws.
            IsLoading = false;
        }
    }

    private async Task RefreshStatsAsync()
    {
        var stats = await _adBlockService.GetStatsAsync();
        RuleCount = stats.TotalRules;
        EnabledRuleCount = stats.EnabledRules;
        HostsEntryCount = stats.HostsEntries;
        BlockedCount = stats.HostsEntries;
    }

    [RelayCommand]
    private async Task ToggleEnabledAsync()
    {
        try
        {
            if (IsEnabled)
            {
                await _adBlockService.DisableAsync();
                IsEnabled = false;
            }
            else
            {
                // A refused decision ends here with its message in StatusText; the warning box
                // appears only when the refusal is flagged Insufficient.
                var decision = await _charge.CheckAsync("adblock", "启用广告拦截");
                if (!decision.CanUse)
                {
                    StatusText = decision.Message;
                    if (decision.Insufficient)
                    {
                        System.Windows.MessageBox.Show(decision.Message, "葫芦币不足",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                    return;
                }
                if (decision.NeedCharge)
                {
                    var confirm = System.Windows.MessageBox.Show(
                        decision.Message + "\n\n是否继续？", "葫芦币消费",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                    // Any answer other than Yes, including closing the box, cancels without
                    // enabling or charging.
                    if (confirm != System.Windows.MessageBoxResult.Yes) return;
                }

                // A fresh key is made for each enable, so repeated enables record separate
                // charges.
                var refKey = Guid.NewGuid().ToString("N");
                await _adBlockService.EnableAsync();
                IsEnabled = true;
                // The charge is recorded only after EnableAsync returns, so a failed enable jumps
                // to the catch blocks below and costs nothing.
                try { await _charge.ConsumeAsync("adblock", refKey, "启用广告拦截"); } catch { }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // This handler has to come before the general Exception handler; the return skips the
            // stats refresh and leaves IsEnabled unchanged.
            StatusText = "需要管理员权限才能启用/禁用广告拦截";
            return;
        }
        catch (Exception ex)
        {
            StatusText = $"操作失败: {ex.Message}";
            return;
        }

        await RefreshStatsAsync();
        UpdateStatusText();
    }

    [RelayCommand]
    private async Task AddRuleAsync(AdBlockRule rule)
    {
        if (rule == null) return;
        // The service is called first, so if it throws, Rules stays in step with the stored rules.
        await _adBlockService.AddRuleAsync(rule);
        Rules.Add(rule);
        await RefreshStatsAsync();
    }

    [RelayCommand]
    private async Task ToggleRuleAsync(AdBlockRule rule)
    {
        if (rule == null) return;
        // Sends the rule's current IsEnabled value; the item in Rules is not changed here.
        await _adBlockService.SetRuleEnabledAsync(rule.Id, rule.IsEnabled);
        await RefreshStatsAsync();
    }

    [RelayCommand]
    private async Task RemoveRuleAsync(AdBlockRule rule)
    {
        if (rule == null) return;
        await _adBlockService.RemoveRuleAsync(rule.Id);
        Rules.Remove(rule);
        await RefreshStatsAsync();
    }

    /// <summary>备份当前 hosts（手动）。</summary>
    public async Task<string> BackupHostsAsync()
    {
        try
        {
            // Reports the result as a returned message instead of setting StatusText, so the
            // caller decides how to show it.
            var path = await _adBlockService.BackupHostsAsync(null);
            return $"hosts 已备份到 {path}";
        }
        catch (Exception ex)
        {
            return $"备份失败: {ex.Message}";
        }
    }

    /// <summary>从最近一次备份还原 hosts（手动）。</summary>
    public async Task<string> RestoreHostsAsync()
    {
        try
        {
            await _adBlockService.RestoreHostsAsync(null);
            await RefreshStatsAsync();
            UpdateStatusText();
            return "hosts 已还原";
        }
        catch (Exception ex)
        {
            return $"还原失败: {ex.Message}";
        }
    }

    public async Task<string> ExportRulesAsync(string path)
    {
        try
        {
            var p = await _adBlockService.ExportRulesAsync(path);
            return $"规则已导出到 {p}";
        }
        catch (Exception ex)
        {
            return $"导出失败: {ex.Message}";
        }
    }

    public async Task<string> ImportRulesAsync(string path)
    {
        try
        {
            var added = await _adBlockService.ImportRulesAsync(path);
            // Reloads everything, including IsEnabled and the full rule list, rather than adding
            // only the new rules.
            await LoadAsync();
            return $"导入 {added} 条新规则";
        }
        catch (Exception ex)
        {
            return $"导入失败: {ex.Message}";
        }
    }

    private void UpdateStatusText()
    {
        // For example, 1200 hosts entries with 3 of 5 rules enabled shows 1200 and 3/5.
        StatusText = IsEnabled
            ? $"广告拦截已启用，已写入 {HostsEntryCount} 个拦截域名（启用 {EnabledRuleCount}/{RuleCount} 条规则）"
            : "广告拦截未启用";
    }
}
