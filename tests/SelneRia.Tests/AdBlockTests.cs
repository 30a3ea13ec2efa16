/*
 * Exercises AdBlockService both directly and through AdBlockViewModel: adding, toggling and
 * removing rules with each step persisted; counting hosts entries written under the app's own
 * header; backup and restore of the hosts file; and importing and exporting rules. The tests share
 * the saved rules file adblock_rules.json in DataDir and the hosts file at HostsPath. FreshService
 * deletes the rules file before each test, so every test starts from the service's default rule
 * set of eight.
 */
using System.Text.Json;
using SelneRia.Services;
using SelneRia.ViewModels;
using Xunit;

namespace SelneRia.Tests;

/// <summary>Ad block: rules through the view model, hosts counting and rule import.</summary>
public class AdBlockTests
{
    /// <summary>
    /// Folder holding the service's saved rules and its hosts.backup snapshot, as the tests below
    /// read and write them.
    /// </summary>
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneRia");

    /// <summary>Off Windows the system folder is empty, so the service's hosts path is relative to the (temp) working folder.</summary>
    private static readonly string HostsPath = Path.Combine(TestEnvironment.Root, "drivers", "etc", "hosts");

    /// <summary>
    /// Creating the folder first matters: File.Delete ignores a missing file but throws
    /// DirectoryNotFoundException when the folder itself is missing.
    /// </summary>
    private static AdBlockService FreshService()
    {
        File.Delete(Path.Combine(Directory.CreateDirectory(DataDir).FullName, "adblock_rules.json"));
        return new AdBlockService();
    }

    /// <summary>
    /// The view model takes a ChargeGuard, which here is built on a fresh account and center
    /// service.
    /// </summary>
    private static ChargeGuard Guard() => new(new WelbenoAccountService(new WelbenoCenterService()));

    [Fact]
    public async Task Rules_AddToggleRemove_ThroughViewModel_AndPersist()
    {
        var service = FreshService();
        var vm = new AdBlockViewModel(service, Guard());
        Assert.Equal(8, vm.RuleCount);
        // Distinct ids matter because toggle and remove, and the saved-file checks below, find
        // rules by Id.
        Assert.Equal(8, vm.Rules.Select(r => r.Id).Distinct().Count());
        // Each step must save on its own, so the saved rules are read back after every one.
        Task<List<AdBlockRule>> Saved() => new AdBlockService().GetRulesAsync();

        await vm.AddRuleCommand.ExecuteAsync(new AdBlockRule { Name = "测试", Pattern = "*.ads.example.com" });
        // After the add there are 9 rules both in the view model and in the saved file, so AddRule
        // saved on its own.
        Assert.Equal(9, vm.RuleCount);
        Assert.Equal(8, vm.EnabledRuleCount);
        Assert.Equal(9, (await Saved()).Count);

        var first = vm.Rules[0];
        // The test sets IsEnabled itself and then runs the command, so ToggleRule is expected to
        // save the rule's current state rather than flip it; the enabled count drops from 8 to 7.
        first.IsEnabled = false;
        await vm.ToggleRuleCommand.ExecuteAsync(first);
        Assert.Equal(7, vm.EnabledRuleCount);
        Assert.False((await Saved()).Single(r => r.Id == first.Id).IsEnabled);

        await vm.RemoveRuleCommand.ExecuteAsync(vm.Rules[1]);
        Assert.Equal(8, vm.RuleCount);
        // Removing the second rule takes the count from 9 to 8, and the saved ids must match the
        // view model's ids in the same order.
        Assert.Equal(vm.Rules.Select(r => r.Id), (await Saved()).Select(r => r.Id));
    }

    [Fact]
    public async Task HostsEntries_CountsUniqueDomainsAfterOwnHeaderOnly_MarkBlockingOn_AndBackupRestoreCopiesHosts()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HostsPath)!);
        File.WriteAllLines(HostsPath, new[]
        {
            "127.0.0.1 localhost",
            "127.0.0.1 before.example",
            "# Welbeno PC Manager - Ad Block Rules",
            "# Generated at 2026-01-01 00:00:00",
            "127.0.0.1 ads.example",
            "127.0.0.1 www.ads.example",
            "127.0.0.1\ttrack.example",
            "0.0.0.0 other.example",
        });
        var service = FreshService();
        Assert.Equal(2, (await service.GetStatsAsync()).HostsEntries);
        Assert.Equal(2, await service.GetBlockedCountAsync());
        // The block written before a restart still stands, so blocking reads as on.
        Assert.True(await service.IsEnabledAsync());

        // A manual backup to the default place keeps the pre-enable snapshot that disabling restores.
        var snapshot = Path.Combine(DataDir, "hosts.backup");
        // The snapshot is seeded with localhost only. A backup with no path must leave it as it is
        // and return a different file, which is deleted at the end.
        File.WriteAllText(snapshot, "127.0.0.1 localhost\n");
        var manual = await service.BackupHostsAsync();
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(snapshot));
        File.WriteAllText(HostsPath, "");
        // Restoring with no path brings back two blocked entries, so it restores what the manual
        // backup saved and not the localhost-only snapshot.
        await service.RestoreHostsAsync();
        Assert.Equal(2, await service.GetBlockedCountAsync());
        File.Delete(snapshot);
        File.Delete(manual);

        var backup = Path.Combine(TestEnvironment.NewDir("hosts"), "hosts.bak");
        // An explicit backup path is returned unchanged. Overwriting hosts drops the count to 0,
        // and restoring from that path brings it back to 2.
        Assert.Equal(backup, await service.BackupHostsAsync(backup));
        File.WriteAllText(HostsPath, "127.0.0.1 localhost\n");
        Assert.Equal(0, await service.GetBlockedCountAsync());
        await service.RestoreHostsAsync(backup);
        Assert.Equal(2, await service.GetBlockedCountAsync());
    }

    [Fact]
    public async Task ImportRules_SkipsKnownPatternsIgnoringCase_BlankAndRepeated()
    {
        var service = FreshService();
        var vm = new AdBlockViewModel(service, Guard());
        var file = Path.Combine(TestEnvironment.NewDir("rules"), "rules.json");
        // Of the four rules, only "*.new.example" is new. "*.DOUBLECLICK.net" matches a default
        // pattern apart from case, " " is blank, and "*.NEW.example" repeats the new one ignoring
        // case. The count goes from 8 to 9.
        File.WriteAllText(file, JsonSerializer.Serialize(new[]
        {
            new AdBlockRule { Name = "已有", Pattern = "*.DOUBLECLICK.net" },
            new AdBlockRule { Name = "空", Pattern = " " },
            new AdBlockRule { Name = "新", Pattern = "*.new.example" },
            new AdBlockRule { Name = "新2", Pattern = "*.NEW.example" },
        }));

        Assert.Equal("导入 1 条新规则", await vm.ImportRulesAsync(file));
        Assert.Equal(9, vm.RuleCount);
        // A missing file yields a failure message rather than an exception.
        Assert.StartsWith("导入失败", await vm.ImportRulesAsync(file + ".missing"));

        var exported = Path.Combine(TestEnvironment.NewDir("rules"), "out.json");
        Assert.Equal($"规则已导出到 {exported}", await vm.ExportRulesAsync(exported));
        // The export writes every current rule, all 9, as a JSON list.
        Assert.Equal(9, JsonSerializer.Deserialize<List<AdBlockRule>>(File.ReadAllText(exported))!.Count);
    }
}
