using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class DriverPage : Page
{
    public DriverPage()
    {
        InitializeComponent();
        // The view model is a host singleton, so a loaded driver list survives leaving the page.
        DataContext = App.CurrentHost.Services.GetRequiredService<DriverViewModel>();
    }
}
