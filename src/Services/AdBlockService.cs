using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace SelneRia.Services;

/// <summary>
/// 广告拦截服务实现
/// 使用Hosts文件拦截
/// </summary>
public class AdBlockService : IAdBlockService
{
    private readonly string _rulesFilePath;
    private readonly string _dataDir;
    private readonly string _hostsFilePath;
    private bool _isEnabled;
    /// <summary>
    /// Replaced wholesale by LoadRules, and GetRulesAsync hands out this same instance, so callers
    /// see later edits.
    /// </summary>
    private List<AdBlockRule> _rules = new();

    public AdBlockService()
    {
        // The data folder is created here because the rules file and both hosts backups are
        // written into it.
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneRia");
        Directory.CreateDirectory(_dataDir);
        _rulesFilePath = Path.Combine(_dataDir, "adblock_rules.json");
        _hostsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
        // Rules load before the hosts check, but the enabled flag does not depend on them.
        LoadRules();
        // The hosts file keeps the block across restarts, so its marked block is what says blocking is on.
        _isEnabled = CountHostsEntries() > 0;
    }

    public Task<bool> IsEnabledAsync() => Task.FromResult(_isEnabled);

    public Task EnableAsync()
    {
        // Writing the hosts file needs elevation, so the check runs before any file is touched.
        if (!IsAdministrator())
            throw new UnauthorizedAccessException("启用广告拦截需要管理员权限");

        try
        {
            // Runs before the append so the snapshot holds no marked block; an existing snapshot
            // is kept, so enabling twice does not capture an already blocked file.
            BackupHostsFile();
            var enabledRules = _rules.Where(r => r.IsEnabled).ToList();
            AppendToHostsFile(enabledRules);
            _isEnabled = true;
            FlushDnsCache();
        }
        catch (Exception ex)
        {
            // Wraps any failure in a plain Exception that carries only the inner message.
            throw new Exception($"启用广告拦截失败: {ex.Message}");
        }

        return Task.CompletedTask;
    }

    public Task DisableAsync()
    {
        if (!IsAdministrator())
            throw new UnauthorizedAccessException("禁用广告拦截需要管理员权限");

        try
        {
            // With no snapshot on disk the hosts file is left as it is, yet the flag is still
            // cleared.
            RestoreHostsBackup();
            _isEnabled = false;
            FlushDnsCache();
        }
        catch (Exception ex)
        {
            throw new Exception($"禁用广告拦截失败: {ex.Message}");
        }

        return Task.CompletedTask;
    }

    public Task<List<AdBlockRule>> GetRulesAsync() => Task.FromResult(_rules);

    public Task AddRuleAsync(AdBlockRule rule)
    {
        _rules.Add(rule);
        SaveRules();

        // A new enabled rule gets its own appended block with its own header, leaving earlier
        // blocks in place.
        if (_isEnabled && rule.IsEnabled)
        {
            AppendToHostsFile(new List<AdBlockRule> { rule });
            FlushDnsCache();
        }

        return Task.CompletedTask;
    }

    public Task RemoveRuleAsync(string ruleId)
    {
        // The rule is looked up before removal so its enabled state is still known for the hosts
        // decision.
        var rule = _rules.FirstOrDefault(r => r.Id == ruleId);
        _rules.RemoveAll(r => r.Id == ruleId);
        SaveRules();

        // Removing a disabled rule, or an unknown id, leaves the hosts file untouched.
        if (_isEnabled && rule != null && rule.IsEnabled)
        {
            RebuildHostsFile();
            FlushDnsCache();
        }

        return Task.CompletedTask;
    }

    public Task SetRuleEnabledAsync(string ruleId, bool enabled)
    {
        var rule = _rules.FirstOrDefault(r => r.Id == ruleId);
        // An unknown id does nothing, and nothing is saved.
        if (rule != null)
        {
            rule.IsEnabled = enabled;
            SaveRules();

            // Rebuilds even when the flag value did not change.
            if (_isEnabled)
            {
                RebuildHostsFile();
                FlushDnsCache();
            }
        }

        return Task.CompletedTask;
    }

    public Task<int> GetBlockedCountAsync() => Task.FromResult(CountHostsEntries());

    public Task<AdBlockStats> GetStatsAsync()
    {
        return Task.FromResult(new AdBlockStats
        {
            TotalRules = _rules.Count,
            EnabledRules = _rules.Count(r => r.IsEnabled),
            HostsEntries = CountHostsEntries()
        });
    }

    public Task<string> BackupHostsAsync(string? backupPath = null)
    {
        return Task.Run(() =>
        {
            // The default is a file of its own: hosts.backup is the pre-enable snapshot that
            // disabling restores, and a manual backup must not replace it.
            backupPath ??= Path.Combine(_dataDir, "hosts.manual.backup");
            File.Copy(_hostsFilePath, backupPath, overwrite: true);
            return backupPath;
        });
    }

    public Task RestoreHostsAsync(string? backupPath = null)
    {
        return Task.Run(() =>
        {
            backupPath ??= Path.Combine(_dataDir, "hosts.manual.backup");
            if (File.Exists(backupPath))
            {
                File.Copy(backupPath, _hostsFilePath, overwrite: true);
            }
        });
    }

    public Task<string> ExportRulesAsync(string path)
    {
        return Task.Run(() =>
        {
            var json = JsonSerializer.Serialize(_rules, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            return path;
        });
    }

    /// <summary>
    /// Adds only rules with a non-blank pattern not already present, comparing case-insensitively,
    /// so duplicates inside the imported file are dropped as well; the hosts file is not updated.
    /// </summary>
    public Task<int> ImportRulesAsync(string path)
    {
        return Task.Run(() =>
        {
            var json = File.ReadAllText(path);
            var rules = JsonSerializer.Deserialize<List<AdBlockRule>>(json);
            // A JSON literal null yields 0 and nothing is saved.
            if (rules == null) return 0;

            var existingPatterns = new HashSet<string>(_rules.Select(r => r.Pattern), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var rule in rules)
            {
                if (!string.IsNullOrWhiteSpace(rule.Pattern) && existingPatterns.Add(rule.Pattern))
                {
                    _rules.Add(rule);
                    added++;
                }
            }
            // Saves even when nothing was added.
            SaveRules();
            return added;
        });
    }

    /// <summary>
    /// 统计 Hosts 文件中属于本工具管理的条目（去重）
    /// 规则条目会生成两行：直接域名 + www.域名，需要去重
    /// </summary>
    private int CountHostsEntries()
    {
        try
        {
            if (!File.Exists(_hostsFilePath)) return 0;

            var uniqueDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lines = File.ReadAllLines(_hostsFilePath);
            // Stays true to the end of the file once the first marker is seen, so lines after
            // every later block are counted too.
            bool inBlockSection = false;

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();

                if (line.Equals("# Welbeno PC Manager - Ad Block Rules", StringComparison.OrdinalIgnoreCase))
                {
                    inBlockSection = true;
                    continue;
                }
                if (inBlockSection && line.StartsWith("# Generated at", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Blank lines and other comments inside the block are skipped.
                if (inBlockSection && line.Length > 0 && !line.StartsWith("#"))
                {
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // 格式: 127.0.0.1 域名
                    if (parts.Length >= 2 && parts[0] == "127.0.0.1")
                    {
                        // 去掉 www. 前缀，统一归一化为根域名
                        var domain = parts[1].ToLowerInvariant();
                        if (domain.StartsWith("www."))
                            domain = domain[4..];
                        uniqueDomains.Add(domain);
                    }
                }
            }
            return uniqueDomains.Count;
        }
        catch { return 0; }
    }

    private bool IsAdministrator()
    {
        var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    private void BackupHostsFile()
    {
        var backupPath = Path.Combine(_dataDir, "hosts.backup");
        if (!File.Exists(backupPath))
        {
            // Copies only when no snapshot exists, so the first pre-enable state survives later
            // enables.
            File.Copy(_hostsFilePath, backupPath, overwrite: false);
        }
    }

    private void RestoreHostsBackup()
    {
        var backupPath = Path.Combine(_dataDir, "hosts.backup");
        if (File.Exists(backupPath))
        {
            // Overwrites the whole hosts file, discarding any edits made to it since the snapshot.
            File.Copy(backupPath, _hostsFilePath, overwrite: true);
        }
    }

    private void AppendToHostsFile(List<AdBlockRule> rules)
    {
        var lines = new List<string>();
        // The leading blank line keeps the marker off the end of the file's last existing line.
        lines.Add("");
        lines.Add("# Welbeno PC Manager - Ad Block Rules");
        lines.Add($"# Generated at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        lines.Add("");

        foreach (var rule in rules)
        {
            var domain = rule.Pattern.Replace("*.", "");
            lines.Add($"127.0.0.1 {domain}");
            lines.Add($"127.0.0.1 www.{domain}");
        }

        // Appends, so each call adds another header and block.
        File.AppendAllLines(_hostsFilePath, lines);
    }

    private void RebuildHostsFile()
    {
        // Going back to the snapshot first is what removes disabled or deleted rules, since blocks
        // are only ever appended.
        RestoreHostsBackup();
        var enabledRules = _rules.Where(r => r.IsEnabled).ToList();
        // With nothing enabled the file stays as the snapshot, with no marker.
        if (enabledRules.Any())
        {
            AppendToHostsFile(enabledRules);
        }
    }

    private void FlushDnsCache()
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ipconfig",
                    Arguments = "/flushdns",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Waits at most five seconds, and any failure to run the command is ignored so the
            // hosts change still counts as done.
            process.WaitForExit(5000);
        }
        catch { }
    }

    private void LoadRules()
    {
        try
        {
            if (File.Exists(_rulesFilePath))
            {
                var json = File.ReadAllText(_rulesFilePath);
                // A file holding JSON null falls back to the defaults without saving them.
                _rules = JsonSerializer.Deserialize<List<AdBlockRule>>(json) ?? GetDefaultRules();
            }
            else
            {
                _rules = GetDefaultRules();
                // Only a missing file gets the defaults written out; after a read or parse failure
                // they stay in memory alone.
                SaveRules();
            }
        }
        catch
        {
            _rules = GetDefaultRules();
        }
    }

    private void SaveRules()
    {
        try
        {
            var json = JsonSerializer.Serialize(_rules, new JsonSerializerOptions { WriteIndented = true });
            // Errors are swallowed, so the in-memory list can differ from what is on disk.
            File.WriteAllText(_rulesFilePath, json);
        }
        catch { }
    }

    private List<AdBlockRule> GetDefaultRules()
    {
        return new List<AdBlockRule>
        {
            new() { Name = "Google 广告", Pattern = "*.doubleclick.net", IsEnabled = true },
            new() { Name = "Google 广告联盟", Pattern = "*.googlesyndication.com", IsEnabled = true },
            new() { Name = "弹窗广告", Pattern = "*.popads.net", IsEnabled = true },
            new() { Name = "百度广告", Pattern = "*.pos.baidu.com", IsEnabled = true },
            new() { Name = "阿里广告", Pattern = "*.simba.taobao.com", IsEnabled = true },
            new() { Name = "腾讯广告", Pattern = "*.e.qq.com", IsEnabled = true },
            new() { Name = "追踪器", Pattern = "*.google-analytics.com", IsEnabled = true },
            new() { Name = "Facebook 广告", Pattern = "*.facebook.com/ads", IsEnabled = false }
        };
    }
}
