using System.Windows;
using System.Windows.Controls;
using SelneRia.Services;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class DiskToolPage : Page
{
    private readonly DiskToolViewModel _vm;

    public DiskToolPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<DiskToolViewModel>();
        DataContext = _vm;
    }

    /// <summary>
    /// The file is deleted outright, not sent to the recycle bin, so the user confirms first. The
    /// command does not catch, and files in use or owned by the system (pagefile.sys, hiberfil.sys
    /// show up in a scan of C:\) throw, so the failure is shown as the status instead.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is LargeFileInfo file)
        {
            if (MessageBox.Show($"确定要删除文件「{file.Name}」吗？此操作不可恢复。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    _vm.DeleteFileCommand.Execute(file);
                }
                catch (Exception ex)
                {
                    _vm.StatusText = $"删除失败: {ex.Message}";
                }
            }
        }
    }
}
