/*
 * Shows the application settings in check boxes and theme radio buttons, and writes each change
 * back through SettingsService as soon as it happens. The constructor takes the AppSettings object
 * returned by the service and pushes it into the controls with LoadSettings. While LoadSettings
 * runs, its _loading flag stops the change handlers from saving. Backup copies the settings file
 * under the local application data folder. Restore parses a chosen JSON file, saves it and reloads
 * the controls. Two more buttons show today's log text or open the log folder in Explorer.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SelneRia.Services;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views
{
    /// <summary>
    /// 设置页面
    /// </summary>
    public partial class SettingsPage : Page
    {
        private readonly SettingsService _settingsService;
        private readonly LogService _logService;
        /// <summary>
        /// Not readonly because a restore replaces it with the deserialized object; every handler
        /// edits and saves whichever instance is held here.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Built here rather than asked of SettingsService; backup copies whatever file sits at
        /// this path.
        /// </summary>
        private readonly string _settingsPath;
        /// <summary>
        /// True only while LoadSettings fills the controls, so the check box changes it causes do
        /// not trigger saves.
        /// </summary>
        private bool _loading;

        public SettingsPage()
        {
            InitializeComponent();
            _settingsService = App.CurrentHost.Services.GetRequiredService<SettingsService>();
            _logService = App.CurrentHost.Services.GetRequiredService<LogService>();
            _settings = _settingsService.GetSettings();
            _settingsPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneRia", "settings.json");
            LoadSettings();

            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            VersionText.Text = $"版本 {ver}";
        }

        /// <summary>加载设置到界面</summary>
        private void LoadSettings()
        {
            _loading = true;
            AutoStartCheckBox.IsChecked = _settings.AutoStart;
            MinimizeToTrayCheckBox.IsChecked = _settings.MinimizeToTray;
            AutoCheckUpdateCheckBox.IsChecked = _settings.AutoCheckUpdate;
            ConfirmBeforeCleanCheckBox.IsChecked = _settings.ConfirmBeforeClean;
            KeepRecentFilesCheckBox.IsChecked = _settings.KeepRecentFiles;
            switch (_settings.Theme)
            {
                case ThemeMode.Light: ThemeLightRadio.IsChecked = true; break;
                case ThemeMode.Dark: ThemeDarkRadio.IsChecked = true; break;
                // Any theme value other than Light or Dark selects the System button.
                default: ThemeSystemRadio.IsChecked = true; break;
            }
            _loading = false;
        }

        /// <summary>设置项变更时保存</summary>
        private void Setting_Changed(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked in LoadSettings raises the same change events, so without this
            // return loading would write the settings straight back.
            if (_loading) return;
            // All five boxes are read on every change, whichever one fired; a null (indeterminate)
            // state counts as false.
            _settings.AutoStart = AutoStartCheckBox.IsChecked ?? false;
            _settings.MinimizeToTray = MinimizeToTrayCheckBox.IsChecked ?? false;
            _settings.AutoCheckUpdate = AutoCheckUpdateCheckBox.IsChecked ?? false;
            _settings.ConfirmBeforeClean = ConfirmBeforeCleanCheckBox.IsChecked ?? false;
            _settings.KeepRecentFiles = KeepRecentFilesCheckBox.IsChecked ?? false;
            _settingsService.SaveSettings(_settings);
        }

        /// <summary>主题变更（需重启生效）</summary>
        private void Theme_Changed(object sender, RoutedEventArgs e)
        {
            ThemeMode mode = (ThemeLightRadio.IsChecked ?? false) ? ThemeMode.Light
                : (ThemeDarkRadio.IsChecked ?? false) ? ThemeMode.Dark : ThemeMode.System;
            // Needs no _loading guard: when LoadSettings checks the radio matching
            // _settings.Theme, the computed mode equals the stored one and nothing is saved or
            // shown.
            if (mode == _settings.Theme) return;
            _settings.Theme = mode;
            _settingsService.SaveSettings(_settings);
            MessageBox.Show("主题设置已保存，重启程序后生效。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>备份设置</summary>
        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "备份设置",
                Filter = "设置文件|*.json",
                FileName = $"SelneRia_settings_{DateTime.Now:yyyyMMdd}.json"
            };
            // ShowDialog returns null or false when the dialog is cancelled; only true continues.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Overwrite is true, so a target picked in the dialog is replaced instead of
                // raising IOException; a missing source file or denied access lands in the catch.
                System.IO.File.Copy(_settingsPath, dialog.FileName, true);
                MessageBox.Show($"设置已备份到：\n{dialog.FileName}", "备份完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"备份失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>恢复设置</summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "恢复设置",
                Filter = "设置文件|*.json|所有文件|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            if (MessageBox.Show("恢复设置将覆盖当前设置并需重启生效，是否继续？",
                "确认恢复", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                var json = System.IO.File.ReadAllText(dialog.FileName);
                // Malformed JSON throws JsonException, caught below, while a file holding the
                // literal null deserializes to null and is turned into an exception so both reach
                // the same error message.
                var loaded = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded == null) throw new Exception("设置文件内容无效");
                _settingsService.SaveSettings(loaded);
                // Assigned before LoadSettings so the handlers it triggers compare against the
                // restored values; with the old object still held, Theme_Changed would save the
                // restored theme into it and show its restart message a second time.
                _settings = loaded;
                LoadSettings();
                MessageBox.Show("设置已恢复，重启程序后生效。", "恢复完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"恢复失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>查看日志</summary>
        private void ViewLog_Click(object sender, RoutedEventArgs e)
        {
            var log = _logService.ReadToday();
            // IsNullOrWhiteSpace also covers a null result, so an empty, blank or missing log
            // shows the placeholder.
            LogTextBox.Text = string.IsNullOrWhiteSpace(log) ? "（今日暂无日志）" : log;
        }

        /// <summary>打开日志目录</summary>
        private void OpenLogDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Creating the folder first gives Explorer an existing path to open.
                if (!System.IO.Directory.Exists(_logService.LogDirectory))
                    System.IO.Directory.CreateDirectory(_logService.LogDirectory);
                // Any failure here, in creating the folder or starting Explorer, is dropped by the
                // empty catch and shows no message.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = _logService.LogDirectory,
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
