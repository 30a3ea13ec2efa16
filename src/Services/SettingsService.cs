/*
 * Keeps the app's settings in a JSON file under the user's local application data folder, and
 * mirrors the AutoStart flag into the per-user Run registry key. The constructor creates the
 * folder and loads the file once. GetSettings then returns that cached object, and SaveSettings
 * replaces it, rewrites the file and reapplies the autostart entry. A missing or unreadable file
 * falls back to default AppSettings.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace SelneRia.Services
{
    public class SettingsService
    {
        private const string AutoStartValueName = "SelneRia";
        private readonly string _settingsPath;
        /// <summary>
        /// This same instance is returned by every GetSettings call, so callers share one object
        /// until SaveSettings replaces it.
        /// </summary>
        private AppSettings _settings;

        public SettingsService()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelneRia");
            Directory.CreateDirectory(folder);
            _settingsPath = Path.Combine(folder, "settings.json");
            // Must follow the _settingsPath assignment, since LoadSettings reads that path.
            _settings = LoadSettings();
        }

        public AppSettings GetSettings() => _settings;

        public void SaveSettings(AppSettings settings)
        {
            _settings = settings;
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            // File write errors are not caught and reach the caller; in that case the registry
            // step after it does not run.
            File.WriteAllText(_settingsPath, json);
            ApplyAutoStart(settings.AutoStart);
        }

        /// <summary>开机自启：写/删 HKCU 自启动注册表项。</summary>
        private void ApplyAutoStart(bool enable)
        {
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (run == null) return;
                if (enable)
                {
                    // The command stores the path in quotes so a path with spaces stays one token;
                    // nothing is written if the executable is not found on disk.
                    var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SelneRia.exe");
                    if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
                        run.SetValue(AutoStartValueName, $"\"{exe}\"");
                }
                else if (run.GetValue(AutoStartValueName) != null)
                    run.DeleteValue(AutoStartValueName, false);
            }
            catch { }
        }

        private AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    var s = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    // 启动时对齐一次自启动注册表（防止用户手动在 Run 中改过）
                    if (s.AutoStart) ApplyAutoStart(true);
                    return s;
                }
            }
            catch (Exception ex)
            {
                // The error only goes to the console, and the caller gets defaults, whose
                // AutoStart false leaves any Run entry untouched.
                Console.WriteLine($"加载设置失败: {ex.Message}");
            }
            return new AppSettings();
        }
    }

    public class AppSettings
    {
        public bool AutoStart { get; set; } = false;
        public bool KeepRecentFiles { get; set; } = false;
        public bool MinimizeToTray { get; set; } = true;
        public bool AutoCheckUpdate { get; set; } = true;
        /// <summary>清理前是否再确认一次（与弹窗"下次不再提示"同步落盘）。</summary>
        public bool ConfirmBeforeClean { get; set; } = true;
        /// <summary>
        /// With no converter set, System.Text.Json writes this as its number, e.g. System as 2.
        /// </summary>
        public ThemeMode Theme { get; set; } = ThemeMode.System;
    }

    /// <summary>界面主题；System 跟随 Windows 的应用主题。</summary>
    public enum ThemeMode
    {
        Light,
        Dark,
        System
    }
}
