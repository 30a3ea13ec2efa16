/*
 * Code-behind that takes FileToolViewModel from the host as its DataContext. Its one handler lets
 * the user pick several files and passes their paths to ShredAsync. Cancelling the picker does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace SelneRia.Views;

public partial class FileToolPage : Page
{
    private readonly FileToolViewModel _vm;

    public FileToolPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<FileToolViewModel>();
        DataContext = _vm;
    }

    /// <summary>The view model asks for the final confirmation, so the page only picks the files.</summary>
    private async void Shred_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要粉碎的文件",
            Filter = "所有文件|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        await _vm.ShredAsync(dialog.FileNames);
    }
}
