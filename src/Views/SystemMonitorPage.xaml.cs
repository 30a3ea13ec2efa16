/*
 * Samples the monitor view model at construction and then every second on a dispatcher timer. The
 * timer keeps running while the page is loaded or its floating window is open, and stops once
 * neither holds.
 */
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Threading;

namespace SelneRia.Views;

public partial class SystemMonitorPage : System.Windows.Controls.Page
{
    private readonly SystemMonitorViewModel _vm;
    private DispatcherTimer _timer;
    private FloatingMonitorWindow? _floatingWindow;

    public SystemMonitorPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<SystemMonitorViewModel>();
        DataContext = _vm;

        // Takes a first sample immediately, so readings show before the first one-second tick.
        _vm.Sample();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => { _vm.Sample(); };
        _timer.Start();
        // Samples only while the page is shown or its floating window is open, so pages left
        // behind stop their timers.
        Loaded += (_, _) => _timer.Start();
        // Leaving the page stops sampling only if no floating window still needs it.
        Unloaded += (_, _) => { if (_floatingWindow == null) _timer.Stop(); };
    }

    private void ShowFloating_Click(object sender, RoutedEventArgs e)
    {
        if (_floatingWindow == null)
        {
            _floatingWindow = new FloatingMonitorWindow();
            // Clearing the field lets the next click create a fresh window. The timer stops only
            // if the page has also been unloaded.
            _floatingWindow.Closed += (_, _) => { _floatingWindow = null; if (!IsLoaded) _timer.Stop(); };
            _floatingWindow.Show();
        }
        else
        {
            // A repeat click brings the existing window forward instead of opening a second one.
            _floatingWindow.Activate();
        }
    }
}
