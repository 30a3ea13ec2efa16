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

    /// <summary>The file is deleted outright, not sent to the recycle bin, so the user confirms first.</summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is LargeFileInfo file)
        {
            if (MessageBox.Show($"确定要删除文件「{file.Name}」吗？此操作不可恢复。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _vm.DeleteFileCommand.Execute(file);
            }
        }
    }
}
