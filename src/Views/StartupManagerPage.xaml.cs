/*
 * Lets the user list, enable, disable, delete and add startup entries, with each button forwarding
 * to a command on StartupManagerViewModel. Row buttons carry their StartupItem in Tag rather than
 * relying on DataContext. The add and delay commands read the delay from the view model's
 * DelaySeconds. Each handler that adds or re-times an entry therefore first copies the combo
 * choice there through ReadDelay.
 */
using System.Windows;
using System.Windows.Controls;
using SelneRia.Services;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views
{
    /// <summary>
    /// 开机启动项管理页面
    /// </summary>
    public partial class StartupManagerPage : System.Windows.Controls.Page
    {
        private readonly StartupManagerViewModel _vm;

        public StartupManagerPage()
        {
            InitializeComponent();
            _vm = App.CurrentHost.Services.GetRequiredService<StartupManagerViewModel>();
            DataContext = _vm;
        }

        /// <summary>刷新启动项列表</summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await _vm.RefreshCommand.ExecuteAsync(null);
            // The grid gets its items here after each refresh; the constructor sets none.
            StartupGrid.ItemsSource = _vm.Items;
        }

        /// <summary>禁用按钮点击</summary>
        private async void Disable_Click(object sender, RoutedEventArgs e)
        {
            // A click from a button without a StartupItem in Tag is ignored; the same check guards
            // every row handler.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is StartupItem item)
            {
                await _vm.DisableCommand.ExecuteAsync(item);
            }
        }

        /// <summary>启用按钮点击</summary>
        private async void Enable_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is StartupItem item)
            {
                await _vm.EnableCommand.ExecuteAsync(item);
            }
        }

        /// <summary>定位到文件按钮点击</summary>
        private void OpenLocation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is StartupItem item)
            {
                _vm.OpenLocationCommand.Execute(item);
            }
        }

        /// <summary>删除按钮点击</summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is StartupItem item)
            {
                // Deletion goes ahead only on an explicit Yes in the warning dialog.
                if (MessageBox.Show($"确定要删除启动项「{item.Name}」吗？此操作不可恢复。",
                    "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    await _vm.DeleteCommand.ExecuteAsync(item);
                }
            }
        }

        /// <summary>添加启动项 - 选择文件</summary>
        private async void AddStartup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择要设为开机自启的程序",
                Filter = "程序文件|*.exe;*.bat;*.cmd;*.lnk|所有文件|*.*"
            };
            if (dialog.ShowDialog() != true) return;
            // DelaySeconds must be set before the command runs, since the command receives only
            // the file path.
            _vm.DelaySeconds = ReadDelay();
            await _vm.AddStartupCommand.ExecuteAsync(dialog.FileName);
        }

        /// <summary>设置所选启动项的延迟</summary>
        private async void SetDelay_Click(object sender, RoutedEventArgs e)
        {
            _vm.DelaySeconds = ReadDelay();
            // Passes the grid's current selection, which is null when no row is selected.
            await _vm.SetDelayCommand.ExecuteAsync(_vm.SelectedItem);
        }

        /// <summary>行内设置单个启动项的延迟</summary>
        private async void SetRowDelay_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is StartupItem item)
            {
                _vm.DelaySeconds = ReadDelay();
                await _vm.SetDelayCommand.ExecuteAsync(item);
            }
        }

        /// <summary>读取延迟下拉框对应秒数</summary>
        private int ReadDelay()
        {
            // Combo index maps to seconds in this order, so the combo's items must be listed in
            // the same order; for example, index 3 gives 30.
            int[] options = { 0, 5, 10, 30, 60 };
            int idx = DelayCombo.SelectedIndex;
            // No selection (index -1), or an index past the end of the array, gives 0.
            return idx >= 0 && idx < options.Length ? options[idx] : 0;
        }
    }
}
