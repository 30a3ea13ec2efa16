using System.Windows;
using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class AccountPage : Page
{
    private readonly AccountViewModel _vm;

    public AccountPage()
    {
        InitializeComponent();
        // The account view model is a shared singleton, so this page shows the same login state
        // as the portal page.
        _vm = App.CurrentHost.Services.GetRequiredService<AccountViewModel>();
        DataContext = _vm;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await _vm.RefreshCommand.ExecuteAsync(null);
        ResetQuotaGrid();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        _vm.LogoutCommand.Execute(null);
        ResetQuotaGrid();
    }

    /// <summary>
    /// Quotas is a plain list refilled in place, which raises no change notice; the grid is cleared
    /// and rebound so it reads the current rows.
    /// </summary>
    private void ResetQuotaGrid()
    {
        QuotaGrid.ItemsSource = null;
        QuotaGrid.ItemsSource = _vm.Account.Quotas;
    }
}
