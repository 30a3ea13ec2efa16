/*
 * Lists, switches on and off, deletes and adds programs that run at sign-in, from the Run registry
 * keys and the Startup folders. GetStartupItemsAsync gathers items from the per-user Run key, both
 * views of the machine Run key and the two Startup folders. Each item keeps its source and
 * registry view so the later calls can find the same place again. Switching off moves a Run value,
 * or a file, into a "Disabled" subkey or subfolder beside it, and switching on moves it back. A
 * start delay is added by wrapping the command in a cmd timeout prefix that is stripped before any
 * new wrap.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace SelneRia.Services;

public class StartupManagerService : IStartupManagerService
{
    /// <summary>
    /// The per-user Run key path. MachineRunPath names the same key with different casing.
    /// Registry lookups ignore case, so the two differ only in which hive and view each is used
    /// with.
    /// </summary>
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string MachineRunPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Used both as the name of the subkey under a Run key and of the subfolder inside a Startup
    /// folder that hold switched-off entries.
    /// </summary>
    private const string DisabledSubKey = "Disabled";

    /// <summary>
    /// Runs the registry and disk reads on a thread-pool thread. Reads run in order: the user Run
    /// key, the 64-bit and then the 32-bit machine views, then the two folders, and each reader
    /// appends to the shared list.
    /// </summary>
    public Task<List<StartupItem>> GetStartupItemsAsync() => Task.Run(() =>
    {
        var items = new List<StartupItem>();
        // Per-user values always use the default view; the machine key is read in both views
        // because 32-bit and 64-bit programs register under different physical keys.
        ReadRunKey(RegistryHive.CurrentUser, RegistryView.Default, RunPath, StartupSource.CurrentUserRun, items);
        ReadRunKey(RegistryHive.LocalMachine, RegistryView.Registry64, MachineRunPath, StartupSource.MachineRun, items);
        ReadRunKey(RegistryHive.LocalMachine, RegistryView.Registry32, MachineRunPath, StartupSource.MachineRun, items);
        var userStartup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        ReadStartupFolder(userStartup, StartupSource.StartupFolder, items);
        // The all-users Startup folder is built from the common Start Menu plus Programs\StartUp.
        var commonStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "StartUp");
        ReadStartupFolder(commonStartup, StartupSource.CommonStartupFolder, items);
        // Ids are source:name, so a machine value present in both views keeps only its 64-bit
        // copy, and a name that is both enabled and in Disabled keeps the enabled one, because
        // First picks whichever was added earlier. The result is ordered by the Source enum value,
        // then by name.
        return items.GroupBy(i => i.Id).Select(g => g.First()).OrderBy(i => i.Source).ThenBy(i => i.Name).ToList();
    });

    /// <summary>
    /// Adds one item per string value of the key, then one switched-off item per string value of
    /// its Disabled subkey. A key that is missing adds nothing, and any exception is swallowed so
    /// one unreadable key does not stop the other sources.
    /// </summary>
    private void ReadRunKey(RegistryHive hive, RegistryView view, string path, StartupSource source, List<StartupItem> items)
    {
        try
        {
            using var hk = RegistryKey.OpenBaseKey(hive, view);
            using var key = hk.OpenSubKey(path);
            if (key == null) return;
            foreach (var name in key.GetValueNames())
            {
                // Only string values become items; values of other types are skipped.
                if (key.GetValue(name) is string cmd)
                    items.Add(new StartupItem { Id = $"{source}:{name}", Name = name, Command = cmd, Source = source, IsEnabled = true, View = view });
            }
            using var dis = key.OpenSubKey(DisabledSubKey);
            if (dis != null)
            {
                foreach (var name in dis.GetValueNames())
                {
                    if (dis.GetValue(name) is string cmd)
                        items.Add(new StartupItem { Id = $"{source}:{name}", Name = name, Command = cmd, Source = source, IsEnabled = false, View = view });
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Lists only the files directly inside the folder, so the Disabled subfolder is not picked up
    /// twice; its files are read separately as switched-off items. The Id uses the full file path,
    /// and errors are swallowed so that the other sources are still returned.
    /// </summary>
    private void ReadStartupFolder(string path, StartupSource source, List<StartupItem> items)
    {
        try
        {
            if (!Directory.Exists(path)) return;
            foreach (var file in Directory.GetFiles(path))
            {
                items.Add(new StartupItem
                {
                    Id = $"{source}:{file}",
                    Name = Path.GetFileNameWithoutExtension(file),
                    Command = file,
                    FilePath = file,
                    Source = source,
                    IsEnabled = true
                });
            }
            var disabledFolder = Path.Combine(path, DisabledSubKey);
            if (Directory.Exists(disabledFolder))
            {
                foreach (var file in Directory.GetFiles(disabledFolder))
                {
                    items.Add(new StartupItem
                    {
                        Id = $"{source}:{file}",
                        Name = Path.GetFileNameWithoutExtension(file),
                        Command = file,
                        FilePath = file,
                        Source = source,
                        IsEnabled = false
                    });
                }
            }
        }
        catch { }
    }

    public Task DisableAsync(StartupItem item) => Task.Run(() =>
    {
        switch (item.Source)
        {
            case StartupSource.CurrentUserRun:
            case StartupSource.MachineRun:
                // Run entries are moved between the Run key and its Disabled subkey by
                // MoveRunValue.
                MoveRunValue(item, false);
                break;
            case StartupSource.StartupFolder:
            case StartupSource.CommonStartupFolder:
                if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                {
                    var dir = Path.GetDirectoryName(item.FilePath)!;
                    var disabledDir = Path.Combine(dir, DisabledSubKey);
                    Directory.CreateDirectory(disabledDir);
                    // File.Move throws to the caller if a file of the same name already exists in
                    // Disabled.
                    File.Move(item.FilePath, Path.Combine(disabledDir, Path.GetFileName(item.FilePath)));
                }
                break;
        }
    });

    public Task EnableAsync(StartupItem item) => Task.Run(() =>
    {
        switch (item.Source)
        {
            case StartupSource.CurrentUserRun:
            case StartupSource.MachineRun:
                MoveRunValue(item, true);
                break;
            case StartupSource.StartupFolder:
            case StartupSource.CommonStartupFolder:
                if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                {
                    // The disabled file sits in Startup\Disabled, so going up two directory levels
                    // gives the Startup folder itself. For example, ...\Startup\Disabled\app.lnk
                    // gives ...\Startup, and the file moves to ...\Startup\app.lnk.
                    var dir = Path.GetDirectoryName(Path.GetDirectoryName(item.FilePath))!;
                    var disabledDir = Path.Combine(dir, DisabledSubKey);
                    if (Directory.Exists(disabledDir))
                        File.Move(item.FilePath, Path.Combine(dir, Path.GetFileName(item.FilePath)));
                }
                break;
        }
    });

    public Task DeleteAsync(StartupItem item) => Task.Run(() =>
    {
        switch (item.Source)
        {
            case StartupSource.CurrentUserRun:
            case StartupSource.MachineRun:
                // Removes the value from both the Run key and its Disabled subkey, so the item is
                // gone whether it was on or off.
                DeleteRunValue(item);
                break;
            case StartupSource.StartupFolder:
            case StartupSource.CommonStartupFolder:
                if (!string.IsNullOrEmpty(item.FilePath) && File.Exists(item.FilePath))
                    File.Delete(item.FilePath);
                break;
        }
    });

    /// <summary>
    /// Opens machine entries in the view they were read from. Writing HKLM usually needs elevation,
    /// and OpenSubKey with write access then throws to the caller.
    /// </summary>
    private void MoveRunValue(StartupItem item, bool enable)
    {
        var hive = item.Source == StartupSource.CurrentUserRun ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        var view = item.Source == StartupSource.CurrentUserRun ? RegistryView.Default : item.View;
        using var hk = RegistryKey.OpenBaseKey(hive, view);
        // Registry paths ignore case, so for either hive the first open already finds the Run key;
        // the second open is only reached if the first returns null.
        using var key = hk.OpenSubKey(MachineRunPath, true) ?? hk.OpenSubKey(RunPath, true);
        if (key == null) return;
        // The Disabled subkey is created on first use, even when enabling.
        using var disabledKey = key.OpenSubKey(DisabledSubKey, true) ?? key.CreateSubKey(DisabledSubKey);
        if (enable)
        {
            // Copying the value first and deleting it second means a failure between the steps
            // leaves a copy in place rather than losing the command.
            if (disabledKey?.GetValue(item.Name) is string val)
            {
                key.SetValue(item.Name, val);
                disabledKey?.DeleteValue(item.Name, false);
            }
        }
        else
        {
            if (key.GetValue(item.Name) is string val)
            {
                disabledKey?.SetValue(item.Name, val);
                key.DeleteValue(item.Name, false);
            }
        }
    }

    private void DeleteRunValue(StartupItem item)
    {
        var hive = item.Source == StartupSource.CurrentUserRun ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        var view = item.Source == StartupSource.CurrentUserRun ? RegistryView.Default : item.View;
        using var hk = RegistryKey.OpenBaseKey(hive, view);
        using var key = hk.OpenSubKey(MachineRunPath, true) ?? hk.OpenSubKey(RunPath, true);
        if (key == null) return;
        key.DeleteValue(item.Name, false);
        using var disabledKey = key.OpenSubKey(DisabledSubKey, true);
        disabledKey?.DeleteValue(item.Name, false);
    }

    /// <summary>
    /// Always writes to the per-user Run key, creating it if needed, and overwrites any value of
    /// the same name. With delaySeconds 30 and C:\a.exe the stored command is cmd /c timeout /t 30
    /// /nobreak &gt;nul &amp; "C:\a.exe"; with 0 it is just "C:\a.exe" in quotes. A null name falls
    /// back to the file name without its extension.
    /// </summary>
    public Task AddAsync(string filePath, string? name, int delaySeconds) => Task.Run(() =>
    {
        using var hk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        using var key = hk.OpenSubKey(RunPath, true) ?? hk.CreateSubKey(RunPath);
        var cmd = delaySeconds > 0
            ? $"cmd /c timeout /t {delaySeconds} /nobreak >nul & \"{filePath}\""
            : $"\"{filePath}\"";
        key.SetValue(name ?? Path.GetFileNameWithoutExtension(filePath), cmd);
    });

    public Task SetDelayAsync(StartupItem item, int delaySeconds) => Task.Run(() =>
    {
        // Switched-off items are left alone without error.
        if (!item.IsEnabled) return;
        // A startup-folder file has no Run value: writing one beside it would start the program twice.
        if (item.Source is StartupSource.StartupFolder or StartupSource.CommonStartupFolder)
            throw new NotSupportedException("启动文件夹中的项不能设置延迟");
        // Any existing delay wrap is stripped first, so repeated calls replace the delay instead
        // of nesting one timeout inside another, and a delay of 0 stores the bare command.
        var cmd = StripDelayWrap(item.Command);
        var newCmd = delaySeconds > 0
            ? $"cmd /c timeout /t {delaySeconds} /nobreak >nul & {cmd}"
            : cmd;
        SetRunValue(item, newCmd);
    });

    /// <summary>
    /// Undoes the wrap built by AddAsync and SetDelayAsync. For example, cmd /c timeout /t 30
    /// /nobreak &gt;nul &amp; "C:\a.exe" gives "C:\a.exe". Commands that do not start with the
    /// prefix, or have no " &amp; " after it, are returned unchanged.
    /// </summary>
    private static string StripDelayWrap(string command)
    {
        var trimmed = command.TrimStart();
        if (trimmed.StartsWith("cmd /c timeout", StringComparison.OrdinalIgnoreCase))
        {
            var ampIndex = trimmed.IndexOf(" & ", StringComparison.Ordinal);
            if (ampIndex > 0)
                return trimmed[(ampIndex + 3)..].TrimStart();
        }
        return command;
    }

    /// <summary>
    /// Writes the new command under the item's name and removes any copy in Disabled, so the item
    /// ends up switched on.
    /// </summary>
    private void SetRunValue(StartupItem item, string value)
    {
        var hive = item.Source == StartupSource.CurrentUserRun ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        var view = item.Source == StartupSource.CurrentUserRun ? RegistryView.Default : item.View;
        var path = item.Source == StartupSource.CurrentUserRun ? RunPath : MachineRunPath;
        using var hk = RegistryKey.OpenBaseKey(hive, view);
        using var key = hk.OpenSubKey(path, true) ?? hk.OpenSubKey(RunPath, true);
        if (key == null) return;
        key.SetValue(item.Name, value);
        using var disabledKey = key.OpenSubKey(DisabledSubKey, true);
        disabledKey?.DeleteValue(item.Name, false);
    }

    /// <summary>
    /// Opens File Explorer with the item's file selected, and runs synchronously on the caller's
    /// thread. Folder items use their stored path; Run items use the program path taken from the
    /// command. If no path is found or the file does not exist, nothing happens.
    /// </summary>
    public void OpenLocation(StartupItem item)
    {
        string? filePath;
        if (item.Source == StartupSource.StartupFolder || item.Source == StartupSource.CommonStartupFolder)
        {
            filePath = item.FilePath ?? "";
        }
        else
        {
            filePath = ParseCommandPath(item.Command);
        }

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return;

        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{filePath}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Takes the program path from a command line. A quoted start returns the text inside the first
    /// pair of quotes, so "C:\P F\a.exe" -x gives C:\P F\a.exe. Otherwise it returns the text up to
    /// the first space, so C:\a.exe -min gives C:\a.exe. Empty or blank input gives "".
    /// </summary>
    private static string ParseCommandPath(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return "";

        var trimmed = command.Trim();
        if (trimmed.StartsWith("\""))
        {
            var end = trimmed.IndexOf('"', 1);
            if (end > 1)
                return trimmed[1..end];
            // Handles a command with an opening quote but no closing one, or an empty pair of
            // quotes.
            return trimmed.Trim('"');
        }

        var spaceIdx = trimmed.IndexOf(' ');
        if (spaceIdx > 0)
            return trimmed[..spaceIdx];

        return trimmed;
    }
}
