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
}
