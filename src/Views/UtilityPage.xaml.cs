/*
 * Resolves the utility view model from the host's service provider and uses it as the page's data
 * context.
 */
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace SelneRia.Views;

public partial class UtilityPage : Page
{
    public UtilityPage()
    {
        InitializeComponent();
        DataContext = App.CurrentHost.Services.GetRequiredService<UtilityViewModel>();
    }
}
