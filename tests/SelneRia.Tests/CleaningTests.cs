/*
 * Tests SystemCleanService and CleanerService on zero-filled files made by WriteFile, so every
 * size and freed-byte figure is an exact sum. The tests cover cleaning selected folders with and
 * without keeping recent files, the large-file scan with its result cap and size minimum, the
 * AI-cache and orphaned AppData scans and their clean modes, and ranking subfolders by size.
 * SyncProgress, defined at the end, gives tests the last progress value as soon as a call returns.
 */
using SelneRia.Services;
using Xunit;

namespace SelneRia.Tests;

/// <summary>System clean, large files and disk space.</summary>
public class CleaningTests
{
    /// <summary>
    /// Creates missing parent folders and writes the given number of zero bytes. When written is
    /// given, it backdates the last-write time so age rules can be tested.
    /// </summary>
    private static string WriteFile(string dir, string name, int bytes, DateTime? written = null)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[bytes]);
        if (written != null) File.SetLastWriteTime(path, written.Value);
        return path;
    }

    [Fact]
    public async Task SystemClean_EmptiesSelectedFolderKeepingTheFolder_AndSkipsUnselected()
    {
        var dir = TestEnvironment.NewDir("temp");
        WriteFile(dir, "a.tmp", 1000);
        WriteFile(Path.Combine(dir, "sub"), "b.tmp", 500);
        var other = TestEnvironment.NewDir("other");
        WriteFile(other, "keep.tmp", 10);

        // Freed bytes are 1000 + 500 = 1500. The nested file counts, and the unselected target's
        // 10 bytes do not.
        var freed = await new SystemCleanService().CleanAsync(new List<CleanTarget>
        {
            new() { Name = "临时文件", Path = dir, Type = CleanTargetType.TempFiles },
            new() { Name = "其他", Path = other, Type = CleanTargetType.TempFiles, IsSelected = false },
        }, new Progress<double>());

        Assert.Equal(1500, freed);
        Assert.True(Directory.Exists(dir));
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        Assert.True(File.Exists(Path.Combine(other, "keep.tmp")));
    }

    [Fact]
    public async Task SystemClean_KeepRecentFiles_KeepsTopLevelFilesOfTheLastWeekOnly()
    {
        var dir = TestEnvironment.NewDir("recent");
        WriteFile(dir, "old.log", 10, DateTime.Now.AddDays(-10));
        var recent = WriteFile(dir, "new.log", 10);
        WriteFile(Path.Combine(dir, "sub"), "new-in-sub.log", 10);

        // old.log, 10 days old, goes; new.log stays. The sub folder goes too even though its file
        // is new, so only top-level recent files are kept.
        await new SystemCleanService().CleanAsync(
            new List<CleanTarget> { new() { Path = dir, Type = CleanTargetType.SystemLogs } },
            new Progress<double>(), keepRecentFiles: true);

        Assert.Equal(new[] { recent }, Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public async Task LargeFiles_KeepsOnlyTheLargestAboveTheMinimum_AndReportsFilesScanned()
    {
        var root = TestEnvironment.NewDir("disk");
        WriteFile(root, "small.bin", 1000);
        WriteFile(Path.Combine(root, "deep", "er"), "big.bin", 3 * 1024 * 1024);
        WriteFile(Path.Combine(root, "deep"), "mid.bin", 2 * 1024 * 1024);
        WriteFile(root, "edge.bin", 1024 * 1024);

        int lastCount = 0;
        var cleaner = new CleanerService(new SoftwareManagerService());
        // The trailing 2 and 1 are the result cap and the size minimum. From 3 MB, 2 MB, 1 MB and
        // 1000 bytes, the cap keeps the two largest in descending order. The final progress value
        // is 4, one for every file scanned, including the small one.
        var found = await cleaner.ScanLargeFilesAsync(root, new SyncProgress<int>(c => lastCount = c), CancellationToken.None, 2, 1);

        Assert.Equal(new[] { "big.bin", "mid.bin" }, found.Select(f => f.Name));
        Assert.Equal(4, lastCount);
        // With room for more, every file of at least the minimum is kept: edge.bin is exactly 1 MB.
        var roomy = await cleaner.ScanLargeFilesAsync(root, new Progress<int>(), CancellationToken.None, 10, 1);
        Assert.Equal(new[] { "big.bin", "mid.bin", "edge.bin" }, roomy.Select(f => f.Name));

        cleaner.DeleteFile(found[0].Path);
        Assert.False(File.Exists(found[0].Path));

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => cleaner.ScanLargeFilesAsync(root, new Progress<int>(), cts.Token, 2, 1));
    }

    [Fact]
    public async Task AiCache_FoundUnderHome_CleaningEmptiesItButKeepsTheFolder()
    {
        // The scan must find this hub folder under the test root's .cache. The token file beside
        // it in the parent folder must survive, which shows the target is hub itself and not the
        // whole huggingface folder.
        var hub = Path.Combine(TestEnvironment.Root, ".cache", "huggingface", "hub");
        WriteFile(Path.Combine(hub, "models--x"), "weights.bin", 4096);
        var token = WriteFile(Path.Combine(TestEnvironment.Root, ".cache", "huggingface"), "token", 10);
        var cleaner = new CleanerService(new SoftwareManagerService());

        var targets = await cleaner.ScanAiCacheAsync(new Progress<int>(), CancellationToken.None);
        var target = Assert.Single(targets, t => t.Path == hub);
        // 4096 is weights.bin alone. Contents mode empties the folder but keeps it, as the clean
        // below confirms.
        Assert.Equal(4096, target.SizeBytes);
        Assert.Equal(CleanMode.Contents, target.Mode);

        Assert.Equal(4096, await cleaner.CleanAsync(new List<SpaceTarget> { target }, new Progress<double>()));
        Assert.True(Directory.Exists(hub));
        Assert.Empty(Directory.GetFileSystemEntries(hub));
        Assert.True(File.Exists(token));
    }

    [Fact]
    public async Task Orphans_AppDataFolderOfNoInstalledProgram_IsRemovedWhole()
    {
        // LongGoneTool has data and no matching program. EmptyTool holds nothing, SelneRia is the
        // app's own folder, and Paint Studio falls within the installed "Paint Studio 2" folder
        // name, so none of the last three may be listed.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var orphan = Path.Combine(appData, "LongGoneTool");
        WriteFile(orphan, "cache.db", 2048);
        Directory.CreateDirectory(Path.Combine(appData, "EmptyTool"));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The app's own data is never a leftover; a folder named within an installed program's folder name is that program's.
        WriteFile(Path.Combine(local, "SelneRia"), "own.dat", 10);
        Directory.CreateDirectory(Path.Combine(local, "Programs", "Paint Studio 2"));
        WriteFile(Path.Combine(appData, "Paint Studio"), "prefs.ini", 10);
        var cleaner = new CleanerService(new SoftwareManagerService());

        var targets = await cleaner.ScanOrphanAsync(new Progress<int>(), CancellationToken.None);
        var target = Assert.Single(targets, t => t.Name == "LongGoneTool");
        // WholeFolder mode deletes the folder itself, so after freeing its 2048 bytes it no longer
        // exists.
        Assert.Equal(CleanMode.WholeFolder, target.Mode);
        Assert.DoesNotContain(targets, t => t.Name is "EmptyTool" or "SelneRia" or "Paint Studio");

        Assert.Equal(2048, await cleaner.CleanAsync(new List<SpaceTarget> { target }, new Progress<double>()));
        Assert.False(Directory.Exists(orphan));
    }

    [Fact]
    public async Task DirUsage_RanksSubfoldersBySize_AndKeepsTheTop()
    {
        var root = TestEnvironment.NewDir("usage");
        WriteFile(Path.Combine(root, "small"), "a", 10);
        WriteFile(Path.Combine(root, "big", "nested"), "b", 5000);
        WriteFile(Path.Combine(root, "mid"), "c", 700);

        // Sizes include nested files: big 5000, mid 700 and small 10. A limit of 2 keeps big and
        // mid, largest first.
        var dirs = await new CleanerService(new SoftwareManagerService())
            .GetDirUsageAsync(root, new Progress<int>(), CancellationToken.None, 2);

        Assert.Equal(new[] { "big", "mid" }, dirs.Select(d => d.Name));
        Assert.Equal(5000, dirs[0].SizeBytes);
    }
}

/// <summary>Reports on the calling thread, so a test sees the last value as soon as the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback immediately on the reporting thread.
    /// </summary>
    public void Report(T value) => report(value);
}
