/*
 * Resolves the system-info view model from the app host's services and makes it the page's data
 * context; the bindings do the rest.
 */
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace SelneRia.Views;

public partial class SystemInfoPage : Page
{
    private readonly SystemInfoViewModel _vm;

    public SystemInfoPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<SystemInfoViewModel>();
        DataContext = _vm;
    }
}
