/*
 * Collects .lnk shortcuts from the user and common Start Menu Programs folders and both desktops.
 * The result is a name-sorted list with duplicate names removed, cached for five minutes. Search
 * always goes through Scan, so the cache refreshes lazily, and Launch opens the chosen path
 * through the shell.
 */
using System.Diagnostics;

namespace SelneRia.Services;

/// <summary>快速启动条目（应用、文件夹或快捷方式）。</summary>
public class LaunchItem
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "应用"; // 应用 / 文件夹 / 文件
    public string Hint { get; set; } = "";
}

/// <summary>快速启动：扫描开始菜单与桌面快捷方式。</summary>
public class QuickLaunchService
{
    private List<LaunchItem> _cache = new();
    private DateTime _cacheTime;

    public IReadOnlyList<LaunchItem> Scan()
    {
        // An empty list is never served from cache, so an empty scan repeats on every call.
        if (_cache.Count > 0 && (DateTime.Now - _cacheTime).TotalMinutes < 5) return _cache;
        var items = new List<LaunchItem>();
        var roots = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
        };
        // Roots are read in list order, so when names clash (ignoring case) the shortcut from the
        // earlier root is kept.
        foreach (var r in roots)
        {
            // GetFiles throws if any subfolder is unreadable, which loses that whole root but not
            // the others.
            try
            {
                if (!Directory.Exists(r)) continue;
                foreach (var f in Directory.GetFiles(r, "*.lnk", SearchOption.AllDirectories))
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    items.Add(new LaunchItem { Name = name, Path = f, Kind = "应用" });
                }
            }
            catch { }
        }
        // 去重
        _cache = items.GroupBy(x => x.Name.ToLowerInvariant()).Select(g => g.First()).OrderBy(x => x.Name).ToList();
        _cacheTime = DateTime.Now;
        return _cache;
    }

    public List<LaunchItem> Search(string query)
    {
        var all = Scan();
        // A blank query returns the first 30 alphabetically; otherwise it matches a
        // case-insensitive substring in the name or full path, capped at 50.
        if (string.IsNullOrWhiteSpace(query)) return all.Take(30).ToList();
        return all.Where(x => x.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
            || x.Path.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).Take(50).ToList();
    }

    public bool Launch(string target)
    {
        // Shell execute lets shortcuts and folders open; any start failure returns false.
        try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); return true; }
        catch { return false; }
    }
}
