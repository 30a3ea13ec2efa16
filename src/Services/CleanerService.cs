using System.IO;

namespace SelneRia.Services
{
    public class SpaceTarget
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Path { get; set; } = "";
        public long SizeBytes { get; set; }
        public CleanMode Mode { get; set; }
        public bool IsSelected { get; set; } = true;

        public double SizeMb => Math.Round(SizeBytes / 1024.0 / 1024, 1);
        public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024, 1);
        /// <summary>
        /// The GB check uses the rounded value, so 1020 MB rounds to 1.0 GB and shows as "1.0 GB".
        /// </summary>
        public string DisplaySize => SizeGb >= 1 ? $"{SizeGb:0.0} GB" : $"{SizeMb:0} MB";
    }

    /// <summary>How a SpaceTarget is cleaned: a cache's contents, or a leftover folder as a whole.</summary>
    public enum CleanMode
    {
        Contents,
        WholeFolder
    }

    public class DirUsage
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public long SizeBytes { get; set; }
        public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024, 1);
        public string DisplaySize => SizeGb >= 1 ? $"{SizeGb:0.0} GB" : $"{Math.Round(SizeBytes / 1024.0 / 1024):0} MB";
    }

    public class DriveOverview
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public long TotalSize { get; set; }
        public long FreeSpace { get; set; }
        /// <summary>
        /// Negative if FreeSpace exceeds TotalSize; nothing here prevents that.
        /// </summary>
        public long UsedSize => TotalSize - FreeSpace;
        public double TotalGb => Math.Round(TotalSize / 1024.0 / 1024 / 1024, 1);
        public double FreeGb => Math.Round(FreeSpace / 1024.0 / 1024 / 1024, 1);
        public double UsedGb => Math.Round(UsedSize / 1024.0 / 1024 / 1024, 1);
        /// <summary>
        /// Truncates rather than rounds: 99.9% shows as 99. A zero total gives 0, which avoids
        /// dividing by zero.
        /// </summary>
        public int UsagePercent => TotalSize > 0 ? (int)((double)UsedSize / TotalSize * 100.0) : 0;
        public string Format { get; set; } = "";
    }

    public class LargeFileInfo
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public long SizeBytes { get; set; }
        public double SizeMb => Math.Round(SizeBytes / 1024.0 / 1024, 1);
        public double SizeGb => Math.Round(SizeBytes / 1024.0 / 1024 / 1024, 1);
        public string DisplaySize => SizeGb >= 1 ? $"{SizeGb:0.0} GB" : $"{SizeMb:0} MB";
    }

    public class OrganizeResult
    {
        public string Status { get; set; } = "";
        public int Moved { get; set; }
        public long MovedBytes { get; set; }
        public List<OrganizeItem> Items { get; set; } = new();
    }

    public class OrganizeItem
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
    }

    public class DuplicateGroup
    {
        public int Id { get; set; }
        public long SizeBytes { get; set; }
        public List<string> Files { get; set; } = new();
        /// <summary>
        /// Under 1 MiB the size shows in whole KB, for example 512000 bytes gives "500 KB"; larger
        /// sizes show in MB with one decimal place.
        /// </summary>
        public string DisplaySize => SizeBytes < 1024 * 1024 ? $"{SizeBytes / 1024.0:0} KB" : $"{SizeBytes / 1024.0 / 1024:0.0} MB";
        /// <summary>
        /// Count is set separately and is not kept in step with Files.Count.
        /// </summary>
        public int Count { get; set; }
        public string MembersPreview => string.Join("  |  ", Files);
    }

    /// <summary>
    /// Disk tool and disk space analysis. Every walk skips folders it cannot list as well as links
    /// (junctions and symlinks), so a link pointing back up the tree cannot loop and a linked
    /// folder is never counted or deleted twice. No Windows-only calls are made here.
    /// </summary>
    public class CleanerService : IDiskToolService, IDiskSpaceService
    {
        private readonly ISoftwareManagerService _software;

        private static readonly EnumerationOptions Walk = new()
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint
        };

        /// <summary>
        /// Folders under AppData that belong to Windows itself (or to this app) and are never
        /// reported as leftovers.
        /// </summary>
        private static readonly HashSet<string> SystemFolders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft", "Packages", "Temp", "Windows", "Programs", "Publishers", "VirtualStore",
            "ConnectedDevicesPlatform", "Comms", "D3DSCache", "CrashDumps", "PeerDistRepub",
            "PlaceholderTileLogoFolder", "History", "Application Data", "Temporary Internet Files",
            "IsolatedStorage", "Microsoft_Corporation", "MicrosoftEdge", "SelneRia"
        };

        public CleanerService(ISoftwareManagerService software)
        {
            _software = software;
        }

        public Task<List<DriveOverview>> GetDriveOverviewAsync() => Task.Run(() =>
            FixedDrives().Select(d => new DriveOverview
            {
                Name = d.Name,
                Label = d.VolumeLabel,
                TotalSize = d.TotalSize,
                FreeSpace = d.TotalFreeSpace,
                Format = d.DriveFormat
            }).ToList());

        /// <summary>
        /// Progress is the number of files seen so far, reported every 1000 files and once at the
        /// end. Only files of at least minSizeMb MB are kept; the top largest come back largest
        /// first.
        /// </summary>
        public Task<List<LargeFileInfo>> ScanLargeFilesAsync(string root, IProgress<int> progress, CancellationToken token, int top, int minSizeMb)
        {
            return Task.Run(() =>
            {
                long minBytes = minSizeMb * 1024L * 1024;
                var found = new List<LargeFileInfo>();
                int scanned = 0;
                foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", Walk))
                {
                    token.ThrowIfCancellationRequested();
                    if (f.Length >= minBytes)
                        found.Add(new LargeFileInfo { Name = f.Name, Path = f.FullName, SizeBytes = f.Length });
                    if (++scanned % 1000 == 0) progress.Report(scanned);
                }
                progress.Report(scanned);
                return found.OrderByDescending(f => f.SizeBytes).Take(top).ToList();
            }, token);
        }

        public void DeleteFile(string path) => File.Delete(path);

        /// <summary>
        /// Only download and build caches that their tools fill again on demand; settings, logins
        /// and projects live elsewhere. Hugging Face is limited to its hub folder because the
        /// login token sits next to it in ~/.cache/huggingface. Progress is the number of
        /// candidate folders checked.
        /// </summary>
        public Task<List<SpaceTarget>> ScanAiCacheAsync(IProgress<int> progress, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var candidates = new (string Name, string Description, string Path)[]
                {
                    ("Hugging Face 模型缓存", "huggingface 下载的模型与数据集缓存，使用时会重新下载", Path.Combine(home, ".cache", "huggingface", "hub")),
                    ("PyTorch 缓存", "torch.hub 下载的模型权重缓存，使用时会重新下载", Path.Combine(home, ".cache", "torch")),
                    ("pip 缓存", "Python pip 下载的安装包缓存", Path.Combine(local, "pip", "Cache")),
                    ("uv 缓存", "Python uv 的安装包缓存", Path.Combine(local, "uv", "cache")),
                    ("npm 缓存", "Node.js npm 的安装包缓存", Path.Combine(local, "npm-cache")),
                    ("Yarn 缓存", "Yarn 的安装包缓存", Path.Combine(local, "Yarn", "Cache")),
                    ("NuGet HTTP 缓存", "NuGet 下载的包索引与安装包缓存", Path.Combine(local, "NuGet", "v3-cache")),
                    ("Gradle 缓存", "Gradle 下载的依赖与构建缓存", Path.Combine(home, ".gradle", "caches")),
                    ("VS Code 缓存", "Visual Studio Code 的网页缓存", Path.Combine(roaming, "Code", "Cache")),
                    ("VS Code 编译缓存", "Visual Studio Code 的代码编译缓存", Path.Combine(roaming, "Code", "CachedData")),
                    ("Cursor 缓存", "Cursor 编辑器的网页缓存", Path.Combine(roaming, "Cursor", "Cache")),
                    ("Cursor 编译缓存", "Cursor 编辑器的代码编译缓存", Path.Combine(roaming, "Cursor", "CachedData")),
                };

                var targets = new List<SpaceTarget>();
                for (int i = 0; i < candidates.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var c = candidates[i];
                    if (Directory.Exists(c.Path))
                    {
                        var size = GetDirectorySize(c.Path, token);
                        if (size > 0)
                            targets.Add(new SpaceTarget { Name = c.Name, Description = c.Description, Path = c.Path, SizeBytes = size, Mode = CleanMode.Contents });
                    }
                    progress.Report(i + 1);
                }
                return targets;
            }, token);
        }

        /// <summary>
        /// A folder directly under AppData (roaming or local) is a leftover when neither an
        /// installed program's name or publisher nor a folder under Program Files, Program Files
        /// (x86) or LocalAppData\Programs matches its name, where either name containing the other
        /// (ignoring case) counts as a match. Reading installed programs needs the registry; if it
        /// fails the scan goes on as if none were installed. Progress is the number of folders
        /// checked.
        /// </summary>
        public async Task<List<SpaceTarget>> ScanOrphanAsync(IProgress<int> progress, CancellationToken token)
        {
            List<InstalledSoftware> installed;
            try { installed = await _software.GetInstalledSoftwareAsync(); }
            catch { installed = new List<InstalledSoftware>(); }

            return await Task.Run(() =>
            {
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                var known = installed.SelectMany(s => new[] { s.Name, s.Publisher }).ToList();
                foreach (var programRoot in new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Path.Combine(local, "Programs")
                })
                {
                    if (programRoot == "" || !Directory.Exists(programRoot)) continue;
                    try { known.AddRange(Directory.GetDirectories(programRoot).Select(p => Path.GetFileName(p))); }
                    catch { }
                }
                known = known.Where(k => !string.IsNullOrWhiteSpace(k)).ToList();

                var targets = new List<SpaceTarget>();
                int done = 0;
                foreach (var root in new[] { roaming, local }.Where(Directory.Exists).Distinct())
                {
                    foreach (var folder in new DirectoryInfo(root).GetDirectories())
                    {
                        token.ThrowIfCancellationRequested();
                        var name = folder.Name;
                        bool matched = known.Any(k => k.Contains(name, StringComparison.OrdinalIgnoreCase)
                                                      || name.Contains(k, StringComparison.OrdinalIgnoreCase));
                        if (!SystemFolders.Contains(name) && !IsLink(folder) && !matched)
                        {
                            var size = GetDirectorySize(folder.FullName, token);
                            if (size > 0)
                                targets.Add(new SpaceTarget
                                {
                                    Name = name,
                                    Description = $"{Path.GetFileName(root)} 中的残留数据（未找到对应的已安装程序）",
                                    Path = folder.FullName,
                                    SizeBytes = size,
                                    Mode = CleanMode.WholeFolder
                                });
                        }
                        progress.Report(++done);
                    }
                }
                return targets.OrderByDescending(t => t.SizeBytes).ToList();
            }, token);
        }

        /// <summary>
        /// Contents keeps the target folder and removes everything in it; WholeFolder removes the
        /// folder too. A file or folder that cannot be deleted is skipped on its own, and the
        /// returned total counts only files that were really deleted. Progress is the percent of
        /// targets done.
        /// </summary>
        public Task<long> CleanAsync(List<SpaceTarget> targets, IProgress<double> progress) => Task.Run(() =>
        {
            long freed = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                if (Directory.Exists(t.Path))
                    freed += DeleteTree(t.Path, keepRoot: t.Mode == CleanMode.Contents);
                progress.Report((i + 1) * 100.0 / targets.Count);
            }
            return freed;
        });

        /// <summary>
        /// Sizes of root's immediate subfolders (files lying directly in root are not counted);
        /// progress is the number of subfolders measured. The top largest come back largest first.
        /// </summary>
        public Task<List<DirUsage>> GetDirUsageAsync(string root, IProgress<int> progress, CancellationToken token, int top)
        {
            return Task.Run(() =>
            {
                var usages = new List<DirUsage>();
                int done = 0;
                foreach (var dir in new DirectoryInfo(root).GetDirectories())
                {
                    token.ThrowIfCancellationRequested();
                    if (!IsLink(dir))
                        usages.Add(new DirUsage { Name = dir.Name, Path = dir.FullName, SizeBytes = GetDirectorySize(dir.FullName, token) });
                    progress.Report(++done);
                }
                return usages.OrderByDescending(u => u.SizeBytes).Take(top).ToList();
            }, token);
        }

        /// <summary>
        /// A page file is listed for each ready fixed drive with pagefile.sys at its root; the system
        /// drive is the one holding Environment.SystemDirectory.
        /// </summary>
        public Task<List<PageFileInfo>> GetPageFileInfoAsync() => Task.Run(() =>
        {
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
            var pages = new List<PageFileInfo>();
            foreach (var d in FixedDrives())
            {
                var file = new FileInfo(Path.Combine(d.RootDirectory.FullName, "pagefile.sys"));
                if (!file.Exists) continue;
                pages.Add(new PageFileInfo
                {
                    Drive = d.Name,
                    SizeBytes = file.Length,
                    IsSystemDrive = string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase),
                    FreeBytes = d.AvailableFreeSpace
                });
            }
            return pages;
        });

        private static IEnumerable<DriveInfo> FixedDrives() =>
            DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady);

        private static bool IsLink(FileSystemInfo info) => (info.Attributes & FileAttributes.ReparsePoint) != 0;

        private static long GetDirectorySize(string root, CancellationToken token) =>
            new DirectoryInfo(root).EnumerateFiles("*", Walk).Sum(f =>
            {
                token.ThrowIfCancellationRequested();
                return f.Length;
            });

        /// <summary>
        /// Deletes every file it can, then the emptied folders deepest first (a folder still
        /// holding a locked file or a link stays; what a link points to is never touched).
        /// Returns the bytes of the files actually deleted.
        /// </summary>
        private static long DeleteTree(string root, bool keepRoot)
        {
            long freed = 0;
            foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", Walk))
            {
                try
                {
                    var length = f.Length;
                    f.Delete();
                    freed += length;
                }
                catch { }
            }
            var dirs = Directory.EnumerateDirectories(root, "*", Walk).OrderByDescending(d => d.Length).ToList();
            if (!keepRoot) dirs.Add(root);
            foreach (var dir in dirs)
            {
                try { Directory.Delete(dir); } catch { }
            }
            return freed;
        }
    }
}
