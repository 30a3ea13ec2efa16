/*
 * Lists and edits Explorer context-menu verbs kept under the shell keys for files, folders and
 * folder backgrounds, in both the current-user and the machine-wide Software\Classes branches.
 * Disabling renames a verb's subkey with a suffix and sets LegacyDisable; enabling cuts the name
 * at the suffix and removes that value. Both rename by copying the whole subtree to the new name
 * and then deleting the old one. Access-denied errors are rethrown with a message that names
 * administrator rights, and other failures return false. It can also add or remove this program's
 * own folder verb under the current user, and launch the registry editor.
 */
using System.IO;
using Microsoft.Win32;

namespace SelneRia.Services;

/// <summary>右键菜单项</summary>
public class ContextMenuItem
{
    public string Root { get; set; } = "";        // 文件 / 文件夹 / 桌面空白处
    public string RootPath { get; set; } = "";    // *\shell 等
    public string Source { get; set; } = "";      // HKCU / HKLM
    public string Name { get; set; } = "";        // 子键名（ID）
    public bool Enabled { get; set; } = true;     // 未被禁用（在右键菜单中可见）
    public string DisplayName { get; set; } = "";
}

/// <summary>右键菜单管理（启用/禁用/删除右键菜单项）。
/// 枚举 shell 下的子键，禁用时改名加后缀，启用时还原；修改 HKLM 下的项需要管理员。</summary>
public class ContextMenuService
{
    // 三处右键菜单根路径
    private static readonly string[] ShellRoots =
        { @"*\shell", @"Directory\shell", @"Directory\Background\shell" };
    /// <summary>
    /// Indexed in parallel with ShellRoots, so the two arrays must keep the same order.
    /// </summary>
    private static readonly string[] RootNames = { "文件", "文件夹", "桌面空白处" };

    // 各注册表根下的文件类型注册位置
    private const string ClassesRoot = @"Software\Classes\";

    // 禁用后名字后缀，启用后可还原
    private const string HiddenSuffix = "_hbk_"; // backup

    /// <summary>枚举所有右键菜单项。</summary>
    public List<ContextMenuItem> GetAll()
    {
        var list = new List<ContextMenuItem>();
        for (int i = 0; i < ShellRoots.Length; i++)
        {
            string shellPath = ShellRoots[i];
            foreach (var (hive, src) in new[]
            {
                (RegistryHive.CurrentUser, "HKCU"),
                (RegistryHive.LocalMachine, "HKLM"),
            })
            {
                try
                {
                    // The key is opened read-only, and a hive without this shell key is skipped
                    // instead of failing the whole list.
                    using var key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(ClassesRoot + shellPath, false);
                    if (key == null) continue;
                    foreach (var name in key.GetSubKeyNames())
                    {
                        using var sub = key.OpenSubKey(name, false);
                        // A verb key's default value is its label; when that value is blank, the
                        // subkey name is shown instead.
                        string disp = sub?.GetValue(null) as string ?? "";
                        bool enabled = !name.Contains(HiddenSuffix, StringComparison.OrdinalIgnoreCase);
                        list.Add(new ContextMenuItem
                        {
                            Root = RootNames[i],
                            RootPath = shellPath,
                            Source = src,
                            Name = name,
                            Enabled = enabled,
                            DisplayName = string.IsNullOrWhiteSpace(disp) ? name : disp,
                        });
                    }
                }
                catch { }
            }
        }
        return list;
    }

    /// <summary>禁用（改名加后缀）。成功返回 true；失败返回 false。</summary>
    public bool Disable(ContextMenuItem item)
    {
        // An item that is already disabled returns false without touching the registry.
        if (!item.Enabled) return false;
        try
        {
            using var parent = RegistryKey.OpenBaseKey(
                item.Source == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                RegistryView.Default).OpenSubKey(ClassesRoot + item.RootPath, true);
            if (parent == null) return false;
            // A number from 0 to 9999 derived from the clock follows the suffix, so "Open" becomes
            // for example "Open_hbk_1234"; Enable later cuts at the suffix to get "Open" back.
            string hidden = item.Name + HiddenSuffix + (DateTime.Now.Ticks % 10000);
            RenameSubKey(parent, item.Name, hidden);
            // Explorer shows every subkey of shell as a verb whatever its name; LegacyDisable hides it.
            using (var key = parent.OpenSubKey(hidden, true)) key?.SetValue("LegacyDisable", "");
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial is rethrown with a message; the general catch below turns every other
            // exception into false.
            throw new UnauthorizedAccessException("需要管理员权限修改系统级右键菜单项");
        }
        catch { return false; }
    }

    /// <summary>启用（去掉禁用后缀）。失败返回 false。</summary>
    public bool Enable(ContextMenuItem item)
    {
        try
        {
            string display = item.Name;
            int pos = display.IndexOf(HiddenSuffix, StringComparison.OrdinalIgnoreCase);
            // For a name without the suffix, display equals the name, so the test n != display
            // below never holds and Enable returns false for an item that is not disabled.
            if (pos >= 0) display = display.Substring(0, pos);
            using var parent = RegistryKey.OpenBaseKey(
                item.Source == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                RegistryView.Default).OpenSubKey(ClassesRoot + item.RootPath, true);
            if (parent == null) return false;
            // 找到所选项的备份子项
            foreach (var n in parent.GetSubKeyNames())
            {
                if (n.Equals(item.Name, StringComparison.OrdinalIgnoreCase) && n != display)
                {
                    RenameSubKey(parent, n, display);
                    // Passing false makes a missing LegacyDisable value not an error.
                    using (var key = parent.OpenSubKey(display, true)) key?.DeleteValue("LegacyDisable", false);
                    return true;
                }
            }
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            throw new UnauthorizedAccessException("需要管理员权限修改系统级右键菜单项");
        }
        catch { return false; }
    }

    /// <summary>彻底删除右键菜单项（谨慎用）。成功返回 true。</summary>
    public bool Remove(ContextMenuItem item)
    {
        try
        {
            using var parent = RegistryKey.OpenBaseKey(
                item.Source == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                RegistryView.Default).OpenSubKey(ClassesRoot + item.RootPath, true);
            if (parent == null) return false;
            // Deletes the verb together with its whole subtree; a key that is already gone still
            // returns true.
            parent.DeleteSubKeyTree(item.Name, false);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            throw new UnauthorizedAccessException("需要管理员权限删除系统级右键菜单项");
        }
        catch { return false; }
    }

    /// <summary>添加「用葫芦电脑工具打开」右键菜单（HKCU 文件夹及文件夹空白处）。</summary>
    public bool AddOpenWithWelbeno()
    {
        try
        {
            // ProcessPath can be null, and in that case SelneRia.exe in the base directory is
            // used.
            string bin = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SelneRia.exe");
            string label = "用葫芦电脑工具打开";
            // 文件夹
            foreach (var root in new[] { @"Directory\shell", @"Directory\Background\shell" })
            {
                // CreateSubKey opens the key if it already exists, so a repeated call overwrites
                // the label and command instead of failing.
                using var shellKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
                    .CreateSubKey(ClassesRoot + root + @"\WelbenoOpen", true);
                shellKey.SetValue(null, label);
                using var cmd = shellKey.CreateSubKey("command");
                // On a folder background %1 is empty; %V carries the folder that was clicked.
                cmd.SetValue(null, $"\"{bin}\" \"{(root.StartsWith(@"Directory\Background") ? "%V" : "%1")}\"");
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>移除「用葫芦电脑工具打开」右键菜单项。</summary>
    public bool RemoveOpenWithWelbeno()
    {
        try
        {
            foreach (var root in new[] { @"Directory\shell", @"Directory\Background\shell" })
            {
                string path = ClassesRoot + root + @"\WelbenoOpen";
                // With throwOnMissingSubKey false, removal also succeeds when the verb was never
                // added.
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
                    .DeleteSubKeyTree(path, throwOnMissingSubKey: false);
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>打开注册表编辑器（regedit.exe），以便手动定位右键菜单。</summary>
    public void OpenRegistry()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        { FileName = "regedit.exe", UseShellExecute = true });
    }

    /// <summary>重命名子键（.NET 没提供直接改名 API：复制到新名 → 删除旧名）。</summary>
    private static void RenameSubKey(RegistryKey parent, string oldName, string newName)
    {
        // The ! assumes the old subkey exists; it is opened read-only because it is only copied
        // from.
        using (var src = parent.OpenSubKey(oldName, false)!)
            CopySubKeyTree(src, parent, newName);
        // The old key is deleted only after the copy completes, so a failure during the copy
        // leaves the original in place.
        parent.DeleteSubKeyTree(oldName, false);
    }

    /// <summary>递归复制子键树。</summary>
    private static void CopySubKeyTree(RegistryKey? src, RegistryKey destParent, string destName)
    {
        if (src == null) return;
        // If destName already exists, CreateSubKey opens it and the copied values are merged into
        // it.
        using var dst = destParent.CreateSubKey(destName, true)!;
        // Values are copied unexpanded and with their own kind, so REG_EXPAND_SZ stays as written.
        foreach (var v in src.GetValueNames())
            if (src.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is { } val) dst.SetValue(v, val, src.GetValueKind(v));
        // Recurses depth-first, and each child key is closed once its subtree has been copied.
        foreach (var sub in src.GetSubKeyNames())
            using (var child = src.OpenSubKey(sub)) CopySubKeyTree(child, dst, sub);
    }
}
