/*
 * Code-behind for the process and service page, backed by ProcessServiceViewModel. Refresh runs
 * the command and then binds both grids to the view model's Processes and Services. Ending a
 * process, stopping a service and restarting a service each need a selection and a Yes answer in a
 * warning dialog. Starting a service needs only a selection.
 */
using System.Windows;
using System.Windows.Controls;
using SelneRia.Services;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class ProcessServicePage : Page
{
    private readonly ProcessServiceViewModel _vm;

    public ProcessServicePage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<ProcessServiceViewModel>();
        DataContext = _vm;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await _vm.RefreshCommand.ExecuteAsync(null);
        // The grids are assigned only after the refresh completes, so they show the collections it
        // produced.
        ProcessGrid.ItemsSource = _vm.Processes;
        ServiceGrid.ItemsSource = _vm.Services;
    }

    private async void KillSelected_Click(object sender, RoutedEventArgs e)
    {
        // The selection is captured first, so the command receives the item named in the dialog
        // even if the selection changes while the dialog is open.
        var selected = _vm.SelectedProcess;
        if (selected == null) return;

        var result = MessageBox.Show($"确定要结束进程「{selected.Name}」(PID {selected.Pid}) 吗？",
            "确认结束进程", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes, including closing the dialog, cancels the action.
        if (result != MessageBoxResult.Yes) return;

        await _vm.KillProcessCommand.ExecuteAsync(selected);
    }

    private async void StartService_Click(object sender, RoutedEventArgs e)
    {
        var selected = _vm.SelectedService;
        if (selected == null) return;
        // Unlike stop and restart, starting a service asks for no confirmation.
        await _vm.StartServiceCommand.ExecuteAsync(selected);
    }

    private async void StopService_Click(object sender, RoutedEventArgs e)
    {
        var selected = _vm.SelectedService;
        if (selected == null) return;

        var result = MessageBox.Show($"确定要停止服务「{selected.DisplayName}」吗？",
            "确认停止服务", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        await _vm.StopServiceCommand.ExecuteAsync(selected);
    }

    private async void RestartService_Click(object sender, RoutedEventArgs e)
    {
        var selected = _vm.SelectedService;
        if (selected == null) return;

        var result = MessageBox.Show($"确定要重启服务「{selected.DisplayName}」吗？",
            "确认重启服务", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        await _vm.RestartServiceCommand.ExecuteAsync(selected);
    }
}
