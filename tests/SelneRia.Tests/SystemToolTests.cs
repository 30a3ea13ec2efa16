/*
 * Checks the system tools against files under the temp root that TestEnvironment sets up: startup
 * folder items moved to and from a Disabled subfolder, a settings.json round trip, daily log
 * files, a real child process, and desktop shortcut search. Each test writes its files where the
 * service looks for them under that root, then reads the result back from disk or from the
 * service.
 */
using System.Diagnostics;
using SelneRia.Services;
using Xunit;

namespace SelneRia.Tests;

/// <summary>Startup folder items, settings and logs, processes, quick launch.</summary>
public class SystemToolTests
{
    [Fact]
    public async Task StartupFolderItem_DisableMovesIntoDisabled_EnableMovesBack_DeleteRemoves()
    {
        var folder = TestEnvironment.NewDir("Startup");
        var file = Path.Combine(folder, "tool.lnk");
        File.WriteAllText(file, "shortcut");
        var service = new StartupManagerService();
        // The item names its file directly, so the service works on this temp folder.
        var item = new StartupItem { Name = "tool", Source = StartupSource.StartupFolder, FilePath = file, IsEnabled = true };
        // A folder item has no Run value to delay; one written beside the file would start it twice.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.SetDelayAsync(item, 30));

        // Disabling moves the file into a Disabled subfolder beside it.
        await service.DisableAsync(item);
        var disabled = Path.Combine(folder, "Disabled", "tool.lnk");
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(disabled));

        // Enabling an item whose path is inside Disabled moves the file back up into its parent
        // folder.
        await service.EnableAsync(new StartupItem { Name = "tool", Source = StartupSource.StartupFolder, FilePath = disabled });
        Assert.True(File.Exists(file));
        Assert.False(File.Exists(disabled));

        // Deleting uses the item's original path and removes the file.
        await service.DeleteAsync(item);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Settings_SavedAndLoadedBack_CorruptFileGivesDefaults()
    {
        var first = new SettingsService();
        var s = first.GetSettings();
        // Values set away from the defaults, so the reload below shows they were saved.
        s.KeepRecentFiles = true;
        s.MinimizeToTray = false;
        s.Theme = ThemeMode.Dark;
        first.SaveSettings(s);

        // A new instance has to read the file back from disk.
        var loaded = new SettingsService().GetSettings();
        Assert.True(loaded.KeepRecentFiles);
        Assert.False(loaded.MinimizeToTray);
        Assert.Equal(ThemeMode.Dark, loaded.Theme);

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneRia", "settings.json");
        // Unparseable JSON leads to default settings instead of an exception.
        File.WriteAllText(path, "{ not json");
        var defaults = new SettingsService().GetSettings();
        Assert.False(defaults.KeepRecentFiles);
        Assert.Equal(ThemeMode.System, defaults.Theme);
    }

    [Fact]
    public void Log_WritesTodaysFile_WithLevelsAndExceptionType()
    {
        var log = new LogService();
        // An older day's file, so the newest-first order of LogFiles shows.
        File.WriteAllText(Path.Combine(log.LogDirectory, "app-20200101.log"), "");
        log.Info("程序启动");
        // An error line carries the exception's type and message after " | ".
        log.Error("未处理的异常", new InvalidOperationException("boom"));

        var today = log.ReadToday();
        Assert.Contains("[INFO] 程序启动", today);
        Assert.Contains("[ERROR] 未处理的异常 | InvalidOperationException: boom", today);
        // LogFiles lists newest first, so today's file comes before the 2020 file written above.
        Assert.EndsWith($"app-{DateTime.Now:yyyyMMdd}.log", log.LogFiles().First());
    }

    [Fact]
    public async Task Processes_ListedWithOwnProcess_AndKillEndsOne()
    {
        var service = new ProcessManagerService();
        // A child sleep process gives the test something to kill. The using disposes the Process
        // handle.
        using var sleeper = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;

        var list = await service.GetProcessesAsync();
        Assert.Contains(list, p => p.Pid == Environment.ProcessId);
        // Exactly one entry carries the child's pid.
        var target = Assert.Single(list, p => p.Pid == sleeper.Id);

        await service.KillProcessAsync(target);
        // The child must exit within 5 seconds of the kill.
        Assert.True(sleeper.WaitForExit(5000));
    }

    [Fact]
    public void QuickLaunch_FindsDesktopShortcutsByName()
    {
        var desktop = Path.Combine(TestEnvironment.Root, "Desktop");
        Directory.CreateDirectory(desktop);
        File.WriteAllText(Path.Combine(desktop, "记事本.lnk"), "");
        // Only the .lnk file is a shortcut. The .txt file checks that other files are skipped.
        File.WriteAllText(Path.Combine(desktop, "notes.txt"), "");
        var service = new QuickLaunchService();

        // The query matches part of the name.
        var hit = Assert.Single(service.Search("记事"));
        Assert.Equal(Path.Combine(desktop, "记事本.lnk"), hit.Path);
        Assert.Empty(service.Search("notes"));
        // An empty query returns every shortcut, one here.
        Assert.Single(service.Search(""));
    }
}
