/*
 * Binds the page to a NetSecViewModel resolved from the app's service container.
 */
using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class NetSecPage : Page
{
    public NetSecPage()
    {
        InitializeComponent();
        DataContext = App.CurrentHost.Services.GetRequiredService<NetSecViewModel>();
    }
}
