/*
 * Exercises the file tools through two entry points: FileToolViewModel commands for the duplicate
 * scan and the batch rename, and FileToolService called directly for rename, shred and organise.
 * Each test builds its files in a fresh folder from TestEnvironment.NewDir, runs one operation,
 * then checks the disk and the status text or result. No test here opens a StandIn server or logs
 * in, yet the view model commands are still expected to complete.
 */
using SelneRia.Services;
using SelneRia.ViewModels;
using Xunit;

namespace SelneRia.Tests;

/// <summary>File tools: the view model's duplicate scan and batch rename, and the service's shred and organise.</summary>
public class FileToolTests
{
    /// <summary>
    /// Builds a new service, guard and account chain on each call, so no view model state passes
    /// from one test to the next.
    /// </summary>
    private static FileToolViewModel NewViewModel() =>
        new(new FileToolService(), new ChargeGuard(new WelbenoAccountService(new WelbenoCenterService())));

    [Fact]
    public async Task Duplicates_GroupedByContent_NotBySizeAlone()
    {
        // The two equal files sit in different folders, so the scan must recurse. b.txt is also 12
        // bytes long but has different bytes, so grouping by size alone would give one group of
        // three.
        var dir = TestEnvironment.NewDir("dups");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "same content");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "a-copy.txt"), "same content");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "diff content");
        var vm = NewViewModel();
        vm.DuplicateDir = dir;

        await vm.FindDuplicatesCommand.ExecuteAsync(null);

        // Only the two equal files form a group. SizeBytes is 12, the length of "same content".
        var group = Assert.Single(vm.Duplicates);
        Assert.Equal(2, group.Count);
        Assert.Equal(12, group.SizeBytes);
        Assert.Equal("发现 1 组重复文件", vm.DuplicateStatus);
    }

    [Fact]
    public async Task Rename_PreviewReplacesInStemThenPrefixes_LeadingDotNameKeptWhole_ApplyRenames()
    {
        var dir = TestEnvironment.NewDir("rename");
        // The extension, the prefix and a leading-dot name all hold the replaced letter, so each rule shows.
        foreach (var name in new[] { "data.a.dat", ".gitattributes", "keep.md" })
            File.WriteAllText(Path.Combine(dir, name), name);
        var vm = NewViewModel();
        vm.RenameDir = dir;
        // Replacing "a" with "A" while adding the prefix "a_" shows whether the prefix is added
        // before or after the replace.
        vm.ReplaceFrom = "a";
        vm.ReplaceTo = "A";
        vm.Prefix = "a_";

        await vm.GenerateRenamePreviewCommand.ExecuteAsync(null);
        var map = vm.RenamePreviews.ToDictionary(p => p.OldName, p => p.NewName);
        // The replace acts on the stem "data.a" only, giving "dAtA.A". The ".dat" extension keeps
        // its a, and the prefix is added afterwards, so it keeps its lowercase a.
        Assert.Equal("a_dAtA.A.dat", map["data.a.dat"]);
        // With nothing before its dot, the whole name is treated as the stem: its a becomes A, and
        // the name still gets the prefix.
        Assert.Equal("a_.gitAttributes", map[".gitattributes"]);
        Assert.Equal("a_keep.md", map["keep.md"]);

        // Applying renames the files on disk and empties the preview list.
        await vm.ApplyRenameCommand.ExecuteAsync(null);
        // Sorted, so the check does not depend on the order in which the directory lists its
        // files.
        Assert.Equal(new[] { "a_.gitAttributes", "a_dAtA.A.dat", "a_keep.md" },
            Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        Assert.Empty(vm.RenamePreviews);

        // A folder that does not exist gives a status text instead of an exception.
        vm.RenameDir = Path.Combine(dir, "missing");
        await vm.GenerateRenamePreviewCommand.ExecuteAsync(null);
        Assert.Equal("目录不存在", vm.RenameStatus);
    }

    [Fact]
    public async Task RenameFile_NeverOverwritesAnExistingTarget()
    {
        var dir = TestEnvironment.NewDir("rename");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
        // The call must not throw, and it must leave a.txt and b.txt each holding its own text.
        await new FileToolService().RenameFileAsync(Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt"));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "b.txt")));
    }

    [Fact]
    public async Task Shred_DeletesFilesOnly_AndCountsThem()
    {
        var dir = TestEnvironment.NewDir("shred");
        var file = Path.Combine(dir, "secret.txt");
        // A 3 MiB file, 3 * 1024 * 1024 bytes of 's'.
        File.WriteAllText(file, new string('s', 3 * 1024 * 1024));
        var sub = Directory.CreateDirectory(Path.Combine(dir, "folder")).FullName;

        // The list holds one file, one folder and one missing path. Only the file is counted and
        // removed, so the result is 1 and the folder stays.
        var removed = await new FileToolService().SecureDeleteAsync(new[] { file, sub, Path.Combine(dir, "none") });
        Assert.Equal(1, removed);
        Assert.False(File.Exists(file));
        Assert.True(Directory.Exists(sub));
    }

    [Fact]
    public async Task Organize_MovesFilesIntoTypeFolders_ByLowercasedExtension()
    {
        var dir = TestEnvironment.NewDir("organize");
        // README has no extension, so it checks the fallback folder.
        foreach (var name in new[] { "Photo.JPG", "report.pdf", "song.mp3", "README" })
            File.WriteAllText(Path.Combine(dir, name), name);

        var result = await new FileToolService().OrganizeByTypeAsync(dir, new Progress<int>());

        Assert.Equal("完成", result.Status);
        // All four files move, README included.
        Assert.Equal(4, result.Moved);
        // The uppercase .JPG is matched as lowercase jpg, but the moved file keeps its original
        // name.
        Assert.True(File.Exists(Path.Combine(dir, "图片", "Photo.JPG")));
        Assert.True(File.Exists(Path.Combine(dir, "文档", "report.pdf")));
        Assert.True(File.Exists(Path.Combine(dir, "音频", "song.mp3")));
        Assert.True(File.Exists(Path.Combine(dir, "其他", "README")));
        // A missing folder is reported through Status rather than thrown.
        Assert.Equal("目录不存在", (await new FileToolService().OrganizeByTypeAsync(Path.Combine(dir, "x"), new Progress<int>())).Status);
    }
}
