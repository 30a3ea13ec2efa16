/*
 * Resolves RegCleanViewModel from the application host's services and sets it as the page's data
 * context.
 */
using System.Windows;
using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class RegCleanPage : Page
{
    public RegCleanPage()
    {
        InitializeComponent();
        DataContext = App.CurrentHost.Services.GetRequiredService<RegCleanViewModel>();
    }
}
