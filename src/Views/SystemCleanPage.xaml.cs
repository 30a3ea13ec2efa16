/*
 * Resolves the cleaning view model from the host's services and runs scan and clean through its
 * commands. After each command finishes, the page copies the result texts into named controls by
 * hand.
 */
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace SelneRia.Views;

public partial class SystemCleanPage : Page
{
    private readonly SystemCleanViewModel _vm;

    public SystemCleanPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<SystemCleanViewModel>();
        DataContext = _vm;
        TargetsList.ItemsSource = _vm.Targets;
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // The progress panel belongs only to cleaning, so a scan hides it.
        ProgressBorder.Visibility = Visibility.Collapsed;
        await _vm.ScanCommand.ExecuteAsync(null);
        TotalSizeText.Text = _vm.TotalSizeText;
        StatusText.Text = _vm.StatusText;
        // Clearing ItemsSource and assigning the same collection again forces the list to re-read
        // its items. Reassigning the same instance alone would not refresh it.
        TargetsList.ItemsSource = null;
        TargetsList.ItemsSource = _vm.Targets;
    }

    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        ProgressBorder.Visibility = Visibility.Visible;
        CleanProgress.Value = 0;
        
        await _vm.CleanCommand.ExecuteAsync(null);
        
        TotalSizeText.Text = _vm.TotalSizeText;
        StatusText.Text = _vm.StatusText;
        // Runs after the command's task completes, so the panel stays visible for the whole clean.
        ProgressBorder.Visibility = Visibility.Collapsed;
    }
}
