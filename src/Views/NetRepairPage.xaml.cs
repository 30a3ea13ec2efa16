/*
 * Binds the page to a NetRepairViewModel resolved from the app's service container.
 */
using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class NetRepairPage : Page
{
    public NetRepairPage()
    {
        InitializeComponent();
        DataContext = App.CurrentHost.Services.GetRequiredService<NetRepairViewModel>();
    }
}
