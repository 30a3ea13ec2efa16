/*
 * Binds the category and wallpaper lists directly to the view model's collections. Clicking a
 * category button loads that category's wallpapers. Clicking a wallpaper asks for confirmation,
 * then downloads and applies it, reporting success or failure in a message box.
 */
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelneRia.Views;

public partial class WallpaperPage : Page
{
    private readonly WallpaperViewModel _vm;

    public WallpaperPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<WallpaperViewModel>();
        DataContext = _vm;
        CategoriesList.ItemsSource = _vm.Categories;
        WallpaperList.ItemsSource = _vm.Wallpapers;
    }

    private async void Category_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Content is a string pass, and that text itself is the category passed
        // to the command.
        if (sender is Button btn && btn.Content is string category)
        {
            await _vm.LoadWallpapersCommand.ExecuteAsync(category);
        }
    }

    private async void Wallpaper_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext is the wallpaper item it was generated for.
        if (sender is FrameworkElement element && element.DataContext is Services.WallpaperInfo wallpaper)
        {
            var result = MessageBox.Show($"要设置【{wallpaper.Name}】为桌面壁纸吗？", "设置壁纸", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Takes the last path segment of the URL as the local file name; for example,
                    // img/a.jpg gives a.jpg.
                    var fileName = System.IO.Path.GetFileName(wallpaper.Url);
                    await _vm.DownloadAndSetCommand.ExecuteAsync((wallpaper.Url, fileName));
                    // Awaiting ExecuteAsync rethrows a failure from the download, so this box
                    // appears only when the command completed.
                    MessageBox.Show("壁纸设置成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"设置失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
