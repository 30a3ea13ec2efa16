/*
 * Finds disk locations that can be cleared, measures their size, and then deletes the contents of
 * the ones the user selects. ScanAsync builds CleanTarget entries for temp folders, the Recycle
 * Bin, the update download cache, recent-file links, browser caches, thumbnails, prefetch files
 * and logs. CleanAsync takes those entries back and handles each selected one by its type: it
 * empties the Recycle Bin through shell32 and clears folders file by file. Sizes come from
 * GetDirectorySize and SHQueryRecycleBin, and errors on single files or targets are swallowed so
 * that cleaning goes on.
 */
using System.Runtime.InteropServices;

namespace SelneRia.Services;

public class SystemCleanService : ISystemCleanService
{
    /// <summary>
    /// Mirrors the native structure filled by SHQueryRecycleBin; cbSize must hold the marshalled
    /// size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// Combined when emptying the bin so it shows no confirmation dialog, no progress window and
    /// plays no sound.
    /// </summary>
    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;

    public Task<List<CleanTarget>> ScanAsync() => Task.Run(() =>
    {
        var targets = new List<CleanTarget>();

        // The user temp folder is always listed, even when it is empty or cannot be measured; the
        // other targets are added only if their folder exists, and the Recycle Bin only when it
        // holds data.
        var tempPath = Path.GetTempPath();
        long tempSize = GetDirectorySize(tempPath);
        targets.Add(new CleanTarget
        {
            Name = "临时文件",
            Description = "系统和应用程序产生的临时文件",
            Path = tempPath,
            Size = tempSize,
            Type = CleanTargetType.TempFiles
        });

        var winTemp = @"C:\Windows\Temp";
        if (Directory.Exists(winTemp))
        {
            targets.Add(new CleanTarget
            {
                Name = "Windows 临时文件",
                Description = "Windows 系统临时文件",
                Path = winTemp,
                Size = GetDirectorySize(winTemp),
                Type = CleanTargetType.TempFiles
            });
        }

        long recycleSize = GetRecycleBinSize();
        if (recycleSize > 0)
        {
            targets.Add(new CleanTarget
            {
                Name = "回收站",
                Description = "已删除的文件（回收站内容）",
                Path = "",
                Size = recycleSize,
                Type = CleanTargetType.RecycleBin
            });
        }

        var windowsUpdatePath = @"C:\Windows\SoftwareDistribution\Download";
        if (Directory.Exists(windowsUpdatePath))
        {
            targets.Add(new CleanTarget
            {
                Name = "Windows 更新缓存",
                Description = "系统更新下载的缓存文件（清理后需重启 Windows Update 服务）",
                Path = windowsUpdatePath,
                Size = GetDirectorySize(windowsUpdatePath),
                Type = CleanTargetType.WindowsUpdate
            });
        }

        var recentPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Recent");
        if (Directory.Exists(recentPath))
        {
            targets.Add(new CleanTarget
            {
                Name = "最近打开的文件",
                Description = "资源管理器中「最近使用的文件」记录",
                Path = recentPath,
                Size = GetDirectorySize(recentPath),
                Type = CleanTargetType.RecentFiles
            });
        }

        // Only paths that exist on disk become targets, so browsers that are not installed are
        // left out.
        var browserCacheRoots = GetBrowserCachePaths();
        foreach (var (name, path) in browserCacheRoots)
        {
            if (Directory.Exists(path))
            {
                targets.Add(new CleanTarget
                {
                    Name = name,
                    Description = $"{name} 浏览器缓存",
                    Path = path,
                    Size = GetDirectorySize(path),
                    Type = CleanTargetType.BrowserCache
                });
            }
        }

        var thumbnailCache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Explorer");
        if (Directory.Exists(thumbnailCache))
        {
            targets.Add(new CleanTarget
            {
                Name = "缩略图缓存",
                Description = "文件资源管理器缩略图缓存",
                Path = thumbnailCache,
                Size = GetDirectorySize(thumbnailCache),
                Type = CleanTargetType.ThumbnailCache
            });
        }

        var prefetchPath = @"C:\Windows\Prefetch";
        if (Directory.Exists(prefetchPath))
        {
            targets.Add(new CleanTarget
            {
                Name = "预取文件",
                Description = "Windows 程序预取缓存（删除后程序首次启动稍慢，会自动重建）",
                Path = prefetchPath,
                Size = GetDirectorySize(prefetchPath),
                Type = CleanTargetType.TempFiles
            });
        }

        var logsPath = @"C:\Windows\Logs";
        if (Directory.Exists(logsPath))
        {
            targets.Add(new CleanTarget
            {
                Name = "系统日志",
                Description = "Windows 系统日志文件",
                Path = logsPath,
                Size = GetDirectorySize(logsPath),
                Type = CleanTargetType.SystemLogs
            });
        }

        return targets;
    });

    /// <summary>
    /// Handles each selected target in order and returns the sum of the sizes measured just before
    /// each deletion. Progress is reported as a percentage after every target, whether it succeeded
    /// or not; with 4 selected targets the reports are 25, 50, 75 and 100. With nothing selected no
    /// progress is reported and 0 is returned.
    /// </summary>
    public Task<long> CleanAsync(List<CleanTarget> targets, IProgress<double> progress, bool keepRecentFiles = false) => Task.Run(() =>
    {
        long cleaned = 0;
        var selected = targets.Where(t => t.IsSelected).ToList();
        int idx = 0;

        foreach (var target in selected)
        {
            try
            {
                if (target.Type == CleanTargetType.RecycleBin)
                {
                    // The bin is measured before emptying, since afterwards its size would read 0.
                    var recycleSize = GetRecycleBinSize();
                    EmptyRecycleBin();
                    cleaned += recycleSize;
                }
                else if (Directory.Exists(target.Path))
                {
                    var size = GetDirectorySize(target.Path);
                    // keepRecentFiles only spares files directly in the folder; subfolders are
                    // deleted whole.
                    DeleteDirectoryContents(target.Path, target.Type == CleanTargetType.RecycleBin, keepRecentFiles);
                    cleaned += size;
                }
                else if (File.Exists(target.Path))
                {
                    var fi = new FileInfo(target.Path);
                    cleaned += fi.Length;
                    File.Delete(target.Path);
                }
            }
            catch (Exception)
            {
                // Locked or inaccessible files are skipped.
            }
            idx++;
            progress.Report((double)idx / selected.Count * 100);
        }

        return cleaned;
    });

    /// <summary>
    /// Sums the length of every file under the path, recursively. A missing path, or any exception
    /// during the walk, gives 0.
    /// </summary>
    private long GetDirectorySize(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            // Unreadable files and folders are skipped, so one of them does not zero the whole size;
            // hidden and system files still count, as they are cleaned too.
            return new DirectoryInfo(path).GetFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).Sum(f => f.Length);
        }
        catch { return 0; }
    }

    private long GetRecycleBinSize()
    {
        try
        {
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
            // A null root queries the bins of all drives; a nonzero return is a failed HRESULT and
            // gives 0.
            if (SHQueryRecycleBin(null, ref info) == 0 && info.i64Size > 0)
            {
                return info.i64Size;
            }
        }
        catch { }
        return 0;
    }

    private void EmptyRecycleBin()
    {
        try
        {
            SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        }
        catch { }
    }

    /// <summary>
    /// Deletes the files directly in the folder, then each subfolder with all its contents, and
    /// keeps the folder itself. Each file and subfolder has its own try, so one locked item does
    /// not stop the rest. With keepRecentFiles, files last written within the past 7 days are kept.
    /// </summary>
    private void DeleteDirectoryContents(string path, bool moveToRecycleBin, bool keepRecentFiles)
    {
        try
        {
            var recentThreshold = DateTime.Now.AddDays(-7);
            var dir = new DirectoryInfo(path);
            foreach (var file in dir.GetFiles())
            {
                try
                {
                    if (keepRecentFiles && file.LastWriteTime >= recentThreshold)
                        continue;
                    file.Delete();
                }
                catch { }
            }
            foreach (var subDir in dir.GetDirectories())
            {
                try
                {
                    subDir.Delete(true);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Chrome and Edge are checked only in their Default profile, each with its Cache and Code
    /// Cache folders. Firefox adds the cache2 folder of every profile directory under Local
    /// AppData, all with the same display name.
    /// </summary>
    private List<(string Name, string Path)> GetBrowserCachePaths()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var paths = new List<(string, string)>
        {
            ("Chrome 缓存", Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache")),
            ("Chrome 代码缓存", Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Code Cache")),
            ("Edge 缓存", Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache")),
            ("Edge 代码缓存", Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Code Cache")),
        };

        var firefoxPath = Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefoxPath))
        {
            foreach (var profile in Directory.GetDirectories(firefoxPath))
            {
                var cache = Path.Combine(profile, "cache2");
                paths.Add(("Firefox 缓存", cache));
            }
        }

        return paths;
    }
}
