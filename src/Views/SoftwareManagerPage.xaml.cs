/*
 * Lists installed software from SoftwareManagerViewModel in a grid narrowed by a search box and a
 * category combo. Refresh, uninstall and update checks are forwarded to the view model's commands.
 * The grid never binds to the view model's list directly: ApplyFilter builds a filtered copy, so
 * every action that changes the list or the filter must call it again. Update results are copied
 * into the update panel once the check finishes, and download buttons open the URL stored in their
 * Tag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelneRia.Services;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views
{
    /// <summary>
    /// 软件管理页面
    /// </summary>
    public partial class SoftwareManagerPage : System.Windows.Controls.Page
    {
        private readonly SoftwareManagerViewModel _vm;

        public SoftwareManagerPage()
        {
            InitializeComponent();
            _vm = App.CurrentHost.Services.GetRequiredService<SoftwareManagerViewModel>();
            DataContext = _vm;
            // If SelectionChanged is wired to CategoryCombo_SelectionChanged, this selection runs
            // the first filter pass.
            CategoryCombo.SelectedIndex = 0;
        }

        /// <summary>刷新软件列表</summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The filter runs only after the refresh completes, since the grid shows only the copy
            // ApplyFilter makes.
            await _vm.RefreshCommand.ExecuteAsync(null);
            ApplyFilter();
        }

        /// <summary>搜索框内容变化</summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>分类选择变化</summary>
        private void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryCombo != null)
            {
                _vm.SelectedCategory = CategoryCombo.SelectedItem as string ?? "全部";
                ApplyFilter();
            }
        }

        /// <summary>根据搜索词和分类过滤软件列表</summary>
        private void ApplyFilter()
        {
            // Lower-casing both the keyword and the compared fields makes the match
            // case-insensitive; for example, keyword "Soft" matches a publisher "Example
            // Software".
            string keyword = (SearchBox?.Text ?? "").ToLower();
            // The 全部 entry, or any non-string selection, switches the category test off.
            string cat = CategoryCombo?.SelectedItem as string ?? "全部";
            var filtered = _vm.SoftwareList.Where(s =>
                (cat == "全部" || s.Category == cat) &&
                (string.IsNullOrEmpty(keyword) ||
                 s.Name.ToLower().Contains(keyword) ||
                 s.Publisher.ToLower().Contains(keyword))).ToList();
            // ToList takes a snapshot, so later changes to SoftwareList stay hidden until this
            // method runs again.
            SoftwareGrid.ItemsSource = filtered;
        }

        /// <summary>卸载按钮点击</summary>
        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.DataContext is InstalledSoftware soft)
            {
                if (MessageBox.Show($"确定要卸载 {soft.Name} 吗？", "确认卸载",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    await _vm.UninstallCommand.ExecuteAsync(soft);
                    // The grid holds a filtered copy, so the list the uninstall refreshed is filtered again.
                    ApplyFilter();
                }
            }
        }

        /// <summary>检查软件更新</summary>
        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the clicked button stops a second check from starting while one is
            // running.
            if (sender is System.Windows.Controls.Button btn2)
                btn2.IsEnabled = false;
            UpdatePanel.Visibility = Visibility.Visible;
            try
            {
                await _vm.CheckUpdatesCommand.ExecuteAsync(null);
            }
            finally
            {
                // Runs in finally so the button comes back, and whatever status and update list
                // the view model holds are shown, even when the command throws.
                if (sender is System.Windows.Controls.Button btn3)
                    btn3.IsEnabled = true;
                UpdateStatusText.Text = _vm.UpdateStatus;
                UpdatesList.ItemsSource = _vm.Updates;
            }
        }

        /// <summary>下载更新</summary>
        private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Rows keep the download URL in Tag; an empty or non-string Tag does nothing, and
            // UseShellExecute lets the shell open the URL with its default handler.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is string url && !string.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
        }
    }
}
