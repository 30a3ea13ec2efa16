using System.Windows.Controls;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SelneRia.Views;

public partial class ArchivePage : Page
{
    public ArchivePage()
    {
        InitializeComponent();
        // Every action is a view model command; the page needs no handlers of its own.
        DataContext = App.CurrentHost.Services.GetRequiredService<ArchiveViewModel>();
    }
}
