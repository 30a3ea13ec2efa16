using System.Windows;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class FloatingMonitorWindow : Window
{
    public FloatingMonitorWindow()
    {
        InitializeComponent();
        // Shares the monitor page's singleton view model; this window takes no samples itself, so
        // its figures move only while that page's timer runs.
        DataContext = App.CurrentHost.Services.GetRequiredService<SystemMonitorViewModel>();
    }
}
