/*
 * Main shell window: a navigation list swaps pages in MainFrame, a system tray icon keeps the app
 * reachable while the window is hidden, and one deferred update check runs after startup. Services
 * are resolved from the app's host container in the constructor. MinimizeToTray is read from
 * settings at each minimize and close rather than cached. With it on, closing only hides the
 * window unless the tray Exit item has set _exiting first; otherwise the tray icon is disposed as
 * the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SelneRia.Services;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created during construction by InitializeTrayIcon and disposed when the window really
        /// closes or tray Exit runs.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? _notifyIcon = null;
        private readonly SettingsService _settingsService;
        private readonly ISoftwareManagerService _softwareManagerService;
        private readonly IUpdateService _updateService;
        /// <summary>
        /// Set as soon as the update check starts, before any await, so a later call returns at
        /// once even if the first found nothing or failed.
        /// </summary>
        private bool _updatePromptShown;
        /// <summary>Set by the tray Exit item, so the Closing handler lets the window close.</summary>
        private bool _exiting;

        public MainWindow()
        {
            InitializeComponent();

            _settingsService = App.CurrentHost.Services.GetRequiredService<SettingsService>();
            _softwareManagerService = App.CurrentHost.Services.GetRequiredService<ISoftwareManagerService>();
            _updateService = App.CurrentHost.Services.GetRequiredService<IUpdateService>();

            MainFrame.Navigate(new WelbenoPortalPage());

            // 窗口渲染完成后滚动顶部，确保首个导航项在可见区
            Loaded += (_, _) => NavScroll.ScrollToTop();

            // 初始化系统托盘
            InitializeTrayIcon();

            // 监听窗口状态与关闭事件
            StateChanged += MainWindow_StateChanged;
            Closing += MainWindow_Closing;

            // 启动后检查一次更新（若在设置中开启自动检查）
            Dispatcher.BeginInvoke(new Action(async () => await CheckForUpdatesAsync()));
        }

        private async System.Threading.Tasks.Task CheckForUpdatesAsync()
        {
            // The whole check is skipped when automatic checking is off in settings.
            if (_updatePromptShown || !_settingsService.GetSettings().AutoCheckUpdate)
                return;

            _updatePromptShown = true;
            try
            {
                // 启动后稍作延迟
                await System.Threading.Tasks.Task.Delay(1500);
                // A null result ends the check without any prompt.
                var info = await _updateService.CheckForUpdatesAsync();
                if (info == null)
                    return;

                // Release notes, when present, sit between the version line and the question, each
                // block followed by a blank line.
                var result = MessageBox.Show(
                    $"发现新版本 {info.Version}（当前 {_updateService.CurrentVersion}）\n\n" +
                    (string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "" : info.ReleaseNotes + "\n\n") +
                    "是否立即下载更新包？",
                    "发现新版本",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                if (result != MessageBoxResult.Yes)
                    return;

                var saveDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                var saved = await _updateService.DownloadUpdateAsync(info, saveDir);
                // explorer.exe with /select opens the Downloads folder with the saved file
                // highlighted; the path is quoted so spaces in it survive.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{saved}\"",
                    UseShellExecute = true
                });
                MessageBox.Show(
                    $"更新包已下载到：\n{saved}\n\n请关闭程序后，解压并替换安装目录中的文件。",
                    "下载完成",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure in the check, download or Explorer launch only goes to trace output;
                // the user sees no error.
                System.Diagnostics.Trace.WriteLine("检查更新失败: " + ex.Message);
            }
        }

        private void InitializeTrayIcon()
        {
            // ExtractApplicationIcon falls back to the system application icon, so the tray always
            // gets an icon.
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = ExtractApplicationIcon(),
                Text = "葫芦电脑工具",
                Visible = true
            };

            _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;

            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            contextMenu.Items.Add("打开", null, NotifyIcon_Open);
            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            contextMenu.Items.Add("退出", null, NotifyIcon_Exit);
            _notifyIcon.ContextMenuStrip = contextMenu;
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            var settings = _settingsService.GetSettings();
            // Only a minimize with MinimizeToTray on hides the window, taking it off the taskbar
            // so the tray icon is the way back.
            if (WindowState == WindowState.Minimized && settings.MinimizeToTray)
            {
                Hide();
                _notifyIcon?.ShowBalloonTip(2000, "葫芦电脑工具", "程序已最小化到系统托盘", System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            var settings = _settingsService.GetSettings();
            // With MinimizeToTray on and no tray Exit in progress, the close is cancelled and the
            // window minimized and hidden, so the app keeps running in the tray.
            if (settings.MinimizeToTray && !_exiting)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                Hide();
                _notifyIcon?.ShowBalloonTip(2000, "葫芦电脑工具", "程序已最小化到系统托盘", System.Windows.Forms.ToolTipIcon.Info);
            }
            else
            {
                // A real close removes the tray icon so it does not linger in the notification
                // area.
                _notifyIcon?.Dispose();
            }
        }

        private void NotifyIcon_DoubleClick(object? sender, EventArgs e)
        {
            // Show undoes the earlier Hide, Normal undoes the minimize and Activate brings the
            // window forward; the Open menu item repeats these steps.
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void NotifyIcon_Open(object? sender, EventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void NotifyIcon_Exit(object? sender, EventArgs e)
        {
            // Marks the exit so the Closing handler triggered by Shutdown lets the window close;
            // the tray setting itself is left as the user chose it.
            _exiting = true;
            _notifyIcon?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        private static System.Drawing.Icon? ExtractApplicationIcon()
        {
            try
            {
                var resourceInfo = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute));
                if (resourceInfo != null)
                {
                    using var stream = resourceInfo.Stream;
                    return new System.Drawing.Icon(stream);
                }
            }
            catch { }
            // Reached when the resource is missing or loading throws, so the method never returns
            // null.
            return System.Drawing.SystemIcons.Application;
        }

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // Navigation radio buttons carry their tab number as a string Tag; senders without one
            // are ignored.
            if (sender is RadioButton rb && rb.Tag is string tabStr)
            {
                // A Tag that is not an integer makes int.Parse throw.
                int tabIndex = int.Parse(tabStr);
                // Each check builds a fresh page, so page state is not kept between visits.
                // Numbers are not in menu order: 22 is the start portal page and 21 the disk space
                // page, and an unmapped number gives null, leaving the current page in place.
                Page? pageToNavigate = tabIndex switch
                {
                    22 => new WelbenoPortalPage(),
                    0 => new SystemCleanPage(),
                    1 => new SoftwareManagerPage(),
                    2 => new AdBlockPage(),
                    3 => new ArchivePage(),
                    4 => new PdfPage(),
                    5 => new WallpaperPage(),
                    6 => new StartupManagerPage(),
                    7 => new SystemInfoPage(),
                    8 => new SettingsPage(),
                    9 => new ProcessServicePage(),
                    10 => new DiskToolPage(),
                    21 => new DiskSpacePage(),
                    11 => new NetworkToolPage(),
                    12 => new SystemMonitorPage(),
                    13 => new FileToolPage(),
                    14 => new AccountPage(),
                    15 => new UtilityPage(),
                    16 => new OptimizePage(),
                    17 => new NetSecPage(),
                    18 => new RegCleanPage(),
                    19 => new DriverPage(),
                    20 => new NetRepairPage(),
                    _ => null
                };

                if (pageToNavigate != null)
                {
                    MainFrame.Navigate(pageToNavigate);
                }
            }
        }
    }
}
