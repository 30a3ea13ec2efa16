/*
 * Finds registry entries that point at files or folders no longer on disk, and deletes the ones a
 * user selects. ScanAsync runs three scans on a worker thread: the uninstall scan over the
 * per-user hive and both machine views, the App Paths scan over both machine views, and the Fonts
 * scan. All three append to one shared list. Each item records the hive, view, key path and, for
 * fonts, a value name, which is exactly what DeleteItem later needs to reopen and remove it.
 * CleanAsync deletes only items whose IsSelected is set and counts the successes, and a failure on
 * one entry is swallowed without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SelneRia.Services
{
    /// <summary>
    /// 注册表残留清理：
    /// 扫描"指向已不存在的卸载残留/无效程序路径/无效字体注册"等典型可清理项，
    /// 清理前由用户逐项选择；清理时删除对应的注册项或注册值。
    /// </summary>
    public class RegCleanService
    {
        /// <summary>
        /// Relative to the hive root; ScanUninstall builds each KeyPath as this plus a backslash
        /// and the subkey name, and DeleteItem splits on the last backslash to get back to this
        /// parent.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string AppPathsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        /// <summary>
        /// Fonts items keep this path as KeyPath and carry the font's value name as ValueName, so
        /// DeleteItem removes one value, not the key.
        /// </summary>
        private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

        /// <summary>扫描全部可清理项。</summary>
        public Task<List<RegCleanItem>> ScanAsync()
        {
            // The scans run one after another against a single list, so their order fixes the item
            // order; an entry present under both machine views yields two items, each with its own
            // View.
            return Task.Run(() =>
            {
                var items = new List<RegCleanItem>();
                ScanUninstall(RegistryHive.CurrentUser, RegistryView.Default, items);
                ScanUninstall(RegistryHive.LocalMachine, RegistryView.Registry64, items);
                ScanUninstall(RegistryHive.LocalMachine, RegistryView.Registry32, items);
                ScanAppPaths(RegistryHive.LocalMachine, RegistryView.Registry64, items);
                ScanAppPaths(RegistryHive.LocalMachine, RegistryView.Registry32, items);
                ScanFonts(items);
                return items;
            });
        }

        /// <summary>扫描卸载/安装残留：InstallLocation / DisplayIcon 指向的文件已被删除。</summary>
        private void ScanUninstall(RegistryHive hive, RegistryView view, List<RegCleanItem> items)
        {
            try
            {
                // Opening with an explicit view picks the 32-bit or 64-bit registry; a missing
                // Uninstall key just means nothing to scan in this hive.
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(UninstallPath);
                if (uninstall == null) return;

                // Each subkey is handled in its own try, so an unreadable entry is skipped rather
                // than ending the scan of this hive.
                foreach (var subName in uninstall.GetSubKeyNames())
                {
                    try
                    {
                        using var appKey = uninstall.OpenSubKey(subName);
                        if (appKey == null) continue;

                        // A missing value, or one that is not a string, becomes null through the
                        // as cast.
                        string installLoc = appKey.GetValue("InstallLocation") as string;
                        string iconRaw = appKey.GetValue("DisplayIcon") as string;
                        string iconPath = ParsePath(iconRaw);
                        // Example: with InstallLocation empty and DisplayIcon
                        // '"C:\App\app.exe",0', iconPath is 'C:\App\app.exe', and PickPath returns
                        // it because the first argument is blank.
                        string path = PickPath(installLoc, iconPath);

                        // 选出的路径（安装目录优先，其次程序图标）已不存在 → 典型卸载残留
                        bool missing = !string.IsNullOrWhiteSpace(path)
                                       && path.Contains(":\\")                  // 过滤相对提示 "$files,1"
                                       && !File.Exists(path) && !Directory.Exists(path);
                        // A blank path, or one without a drive-letter form such as
                        // '%ProgramFiles%\x', is skipped here, not reported.
                        if (!missing) continue;

                        // ValueName null tells DeleteItem to remove the whole uninstall subkey;
                        // the name falls back to the subkey name when DisplayName is absent.
                        items.Add(new RegCleanItem
                        {
                            Name = (appKey.GetValue("DisplayName") as string) ?? subName,
                            Category = "卸载残留",
                            Target = path,
                            Description = "卸载信息引用的安装路径已不存在",
                            Hive = hive, View = view,
                            KeyPath = UninstallPath + "\\" + subName,
                            ValueName = null
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>扫描无效快捷方式路径：App Paths 指向的 exe 已不存在。</summary>
        private void ScanAppPaths(RegistryHive hive, RegistryView view, List<RegCleanItem> items)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var appPaths = baseKey.OpenSubKey(AppPathsPath);
                if (appPaths == null) return;

                foreach (var subName in appPaths.GetSubKeyNames())
                {
                    try
                    {
                        using var appKey = appPaths.OpenSubKey(subName);
                        // The path may be stored in quotes, which File.Exists would take as part of it.
                        var exePath = (appKey?.GetValue(null) as string)?.Trim('"');
                        // appKey may be null when the subkey cannot be opened; the
                        // null-conditional chain then yields null and the entry is skipped.
                        if (string.IsNullOrWhiteSpace(exePath)) continue;

                        // Only a file counts as present here; an existing directory at that path
                        // does not stop the entry from being reported.
                        bool missing = exePath.Contains(":\\") && !File.Exists(exePath);
                        if (!missing) continue;

                        items.Add(new RegCleanItem
                        {
                            Name = subName,
                            Category = "无效程序路径",
                            Target = exePath,
                            Description = "App Paths 指向的程序文件不存在",
                            Hive = hive, View = view,
                            KeyPath = AppPathsPath + "\\" + subName,
                            ValueName = null
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>扫描无效字体注册：Fonts 引用的字体文件已不存在。</summary>
        private void ScanFonts(List<RegCleanItem> items)
        {
            try
            {
                // 系统字体，仅确认文件存在即可
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using var fonts = baseKey.OpenSubKey(FontsKey);
                if (fonts == null) return;

                // Font registrations are values on one key, not subkeys, so the loop walks value
                // names and reads each value's data as the file path.
                foreach (var valueName in fonts.GetValueNames())
                {
                    try
                    {
                        string fontFile = fonts.GetValue(valueName) as string;
                        if (fontFile == null) continue;
                        // 字体文件可能相对路径(win字体由 Windows\Fonts 托管)
                        if (!fontFile.Contains(":\\")) continue;
                        // Example: a value 'D:\Fonts\x.ttf' whose file is gone is reported, while
                        // a bare 'arial.ttf' never reaches this check.
                        if (File.Exists(fontFile)) continue;

                        // Font items use the default machine view, the same one opened above, so
                        // DeleteItem reopens the same key.
                        items.Add(new RegCleanItem
                        {
                            Name = valueName,
                            Category = "无效字体",
                            Target = fontFile,
                            Description = "字体注册引用的字体文件不存在",
                            Hive = RegistryHive.LocalMachine, View = RegistryView.Default,
                            KeyPath = FontsKey,
                            ValueName = valueName
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>清理用户勾选的项。逐条安全容错，返回实际成功清理的数量。</summary>
        public Task<int> CleanAsync(IEnumerable<RegCleanItem> items)
        {
            // The items are enumerated on the pool thread; an exception from one DeleteItem is
            // swallowed and that item is simply not counted.
            return Task.Run(() =>
            {
                int count = 0;
                foreach (var it in items.Where(i => i.IsSelected))
                {
                    try
                    {
                        if (DeleteItem(it)) count++;
                    }
                    catch { }
                }
                // The count includes items whose key or value was already gone, because DeleteItem
                // returns true whenever the parent key opens.
                return count;
            });
        }

        /// <summary>
        /// Reopens the item's hive and view with write access and removes either a whole subkey
        /// tree or one value, depending on whether ValueName is null. It returns false only when
        /// the parent key cannot be opened; access errors propagate to CleanAsync.
        /// </summary>
        private static bool DeleteItem(RegCleanItem it)
        {
            using var baseKey = RegistryKey.OpenBaseKey(it.Hive, it.View);
            if (it.ValueName == null)
            {
                // 删除整条项
                string parentPath = it.KeyPath.Contains('\\')
                    ? it.KeyPath.Substring(0, it.KeyPath.LastIndexOf('\\'))
                    : "";
                // Example: KeyPath 'SOFTWARE\...\Uninstall\Foo' splits into the parent
                // '...\Uninstall' and the child 'Foo'; a path with no backslash uses an empty
                // parent path.
                using var parent = baseKey.OpenSubKey(parentPath, true);
                if (parent == null) return false;
                // Removes the subkey with all of its children; the false argument makes a missing
                // subkey a no-op instead of an error.
                parent.DeleteSubKeyTree(it.KeyPath.Substring(it.KeyPath.LastIndexOf('\\') + 1), false);
                return true;
            }
            else
            {
                // 只删除子值，保留项本身
                using var parent = baseKey.OpenSubKey(it.KeyPath, true);
                if (parent == null) return false;
                // The false argument likewise makes an already missing value a no-op.
                parent.DeleteValue(it.ValueName, false);
                return true;
            }
        }

        // ---------------------------------------
        // 工具方法
        // ---------------------------------------

        /// <summary>InstallLocation 优先，其次用 DisplayIcon（常为 "文件,编号"）。</summary>
        private static string PickPath(string a, string b)
        {
            // Returns the first non-blank argument, trimmed, or an empty string when both are
            // blank, so the caller never gets null.
            foreach (var p in new[] { a, b })
                if (!string.IsNullOrWhiteSpace(p)) return p.Trim();
            return "";
        }

        /// <summary>从 DisplayIcon/命令行中提取文件路径（去掉引号与参数）。</summary>
        private static string ParsePath(string raw)
        {
            // Blank input gives null, which PickPath treats as absent.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string p = raw.Trim();
            // Only the first comma counts, so a path that itself contains a comma is cut there.
            int comma = p.IndexOf(',');
            // A comma at index 0 is kept as-is; the index is cut before the quotes, e.g. "\"C:\\a\\b.exe\",0" gives "C:\\a\\b.exe".
            return (comma > 0 ? p.Substring(0, comma) : p).Trim('"');
        }
    }
}
