/*
 * Forwards mouse clicks on the PDF page to PdfViewModel commands. Text extraction and image
 * conversion first run file selection and stop when no path results. Extraction shows the result
 * area only for non-empty text. Image conversion also asks for an output location through a save
 * dialog and passes that location's directory to the command.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace SelneRia.Views;

public partial class PdfPage : Page
{
    private readonly PdfViewModel _vm;

    public PdfPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<PdfViewModel>();
        DataContext = _vm;
    }

    private async void ExtractText_Click(object sender, MouseButtonEventArgs e)
    {
        await _vm.SelectFileCommand.ExecuteAsync(null);
        // Returns when FilePath is null or empty after selection, so extraction never runs without
        // a file.
        if (string.IsNullOrEmpty(_vm.FilePath)) return;

        await _vm.ExtractTextCommand.ExecuteAsync(null);
        // When no text comes back, the result area keeps whatever it showed before.
        if (!string.IsNullOrEmpty(_vm.ExtractedText))
        {
            ResultBox.Text = _vm.ExtractedText;
            ResultBorder.Visibility = Visibility.Visible;
        }
    }

    private async void Merge_Click(object sender, MouseButtonEventArgs e)
    {
        await _vm.MergeCommand.ExecuteAsync(null);
    }

    private async void Split_Click(object sender, MouseButtonEventArgs e)
    {
        await _vm.SplitCommand.ExecuteAsync(null);
    }

    private async void Compress_Click(object sender, MouseButtonEventArgs e)
    {
        await _vm.CompressCommand.ExecuteAsync(null);
    }

    private async void ToImage_Click(object sender, MouseButtonEventArgs e)
    {
        await _vm.SelectFileCommand.ExecuteAsync(null);
        if (string.IsNullOrEmpty(_vm.FilePath)) return;

        // 选择输出目录
        var dlg = new SaveFileDialog
        {
            Title = "选择保存目录",
            FileName = "output",
            Filter = "目录|",
            InitialDirectory = Path.GetDirectoryName(_vm.FilePath)
        };
        // The save dialog stands in for a folder picker, and only the directory part of the chosen
        // name is used. For example, C:\Out\output becomes C:\Out.
        if (dlg.ShowDialog() != true) return;

        var outputDir = Path.GetDirectoryName(dlg.FileName);
        if (string.IsNullOrEmpty(outputDir)) return;

        await _vm.ConvertToImagesCommand.ExecuteAsync(outputDir);
        // The message appears once the command's task completes, without checking any result.
        MessageBox.Show("转换完成，图片已保存到选择目录", "提示");
    }

    private async void Word2Pdf_Click(object sender, MouseButtonEventArgs e)
    {
        await _vm.WordToPdfCommand.ExecuteAsync(null);
    }
}
