/*
 * Portal start page bound to the shared AccountViewModel. It shows either the login or the logout
 * button, according to the account service's IsLoggedIn, and runs the view model's login and
 * logout commands. Account and product links open in the default browser, and the billing button
 * sends the window to the account page. Button state is refreshed on construction, on each load,
 * on login completion and on IsLoggedIn changes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views
{
    public partial class WelbenoPortalPage : Page
    {
        private readonly AccountViewModel _vm;
        private readonly WelbenoAccountService _account;

        public WelbenoPortalPage()
        {
            InitializeComponent();

            _vm = App.CurrentHost.Services.GetRequiredService<AccountViewModel>();
            DataContext = _vm;

            _account = _vm.Account;
            // Attached while the page is shown and removed when it leaves, so the shared account
            // service does not keep old portal pages alive.
            Loaded += (_, _) =>
            {
                _account.LoginCompleted += UpdateButtons;
                _account.PropertyChanged += Account_PropertyChanged;
                // Refreshing on every load picks up a login change made while the handlers were
                // detached.
                UpdateButtons();
            };
            Unloaded += (_, _) =>
            {
                _account.LoginCompleted -= UpdateButtons;
                _account.PropertyChanged -= Account_PropertyChanged;
            };

            UpdateButtons();
        }

        private void Account_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other account property changes do not affect the buttons and are ignored.
            if (e.PropertyName == nameof(WelbenoAccountService.IsLoggedIn))
                UpdateButtons();
        }

        private void UpdateButtons()
        {
            // When called from another thread, this re-runs itself synchronously on the page's
            // dispatcher, since WPF controls may only be touched on their own thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(UpdateButtons);
                return;
            }

            var loggedIn = _account.IsLoggedIn;
            LoginButton.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            LogoutButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// UseShellExecute lets the shell hand the URL to its registered handler instead of trying
        /// to run it as a program.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            // 前端强制走系统默认浏览器，不使用内置 WebView2
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        // 可见区 4 个按钮
        private void Login_Click(object sender, RoutedEventArgs e) => _vm.StartLoginCommand.Execute(null);
        private void Logout_Click(object sender, RoutedEventArgs e) => _vm.LogoutCommand.Execute(null);
        private void Center_Click(object sender, RoutedEventArgs e) => OpenBrowser(_account.CenterUrl);
        private void Checkin_Click(object sender, RoutedEventArgs e) => OpenBrowser(_account.CheckinUrl);

        // 立刻购买 → 跳转账户页
        private void Billing_Click(object sender, RoutedEventArgs e)
        {
            // Navigation happens only when the page is hosted in MainWindow; in any other host the
            // click does nothing.
            var window = Window.GetWindow(this);
            if (window is MainWindow mainWindow)
                mainWindow.MainFrame.Navigate(new AccountPage());
        }

        // 商品卡按钮 → Tag 里是跳转链接
        private void Product_Click(object sender, RoutedEventArgs e)
        {
            // Buttons whose Tag is missing, not a string or empty open nothing.
            if (sender is Button btn &&
                btn.Tag is string url &&
                !string.IsNullOrEmpty(url))
            {
                OpenBrowser(url);
            }
        }
    }
}
