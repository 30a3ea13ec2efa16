using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class DiskSpacePage : Page
{
    public DiskSpacePage()
    {
        InitializeComponent();
        // The view model asks for its own confirmations, so every action is a bound command.
        DataContext = App.CurrentHost.Services.GetRequiredService<DiskSpaceViewModel>();
    }
}
