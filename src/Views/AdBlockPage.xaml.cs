using System.Windows;
using System.Windows.Controls;
using SelneRia.Services;
using SelneRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace SelneRia.Views;

public partial class AdBlockPage : Page
{
    private readonly AdBlockViewModel _vm;

    public AdBlockPage()
    {
        InitializeComponent();
        _vm = App.CurrentHost.Services.GetRequiredService<AdBlockViewModel>();
        DataContext = _vm;
    }

    /// <summary>The entered domain serves as both the rule's name and its pattern.</summary>
    private async void AddRule_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new InputDialog("添加拦截规则", "输入要拦截的域名，如 *.ads.example.com", "域名：")
        {
            Owner = Window.GetWindow(this)
        };
        // The dialog trims its value, so a blank entry arrives empty and adds nothing.
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.InputValue)) return;
        var input = dialog.InputValue;
        await _vm.AddRuleCommand.ExecuteAsync(new AdBlockRule { Name = input, Pattern = input, IsEnabled = true });
    }

    /// <summary>
    /// Click follows the toggle, and the checkbox binding has already written the new IsEnabled
    /// into the rule, so the command only has to persist it.
    /// </summary>
    private async void RuleEnabled_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox box && box.DataContext is AdBlockRule rule)
        {
            await _vm.ToggleRuleCommand.ExecuteAsync(rule);
        }
    }

    private async void BackupHosts_Click(object sender, RoutedEventArgs e)
    {
        ResultText.Text = await _vm.BackupHostsAsync();
    }

    private async void RestoreHosts_Click(object sender, RoutedEventArgs e)
    {
        ResultText.Text = await _vm.RestoreHostsAsync();
    }

    private async void ExportRules_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出拦截规则",
            Filter = "规则文件|*.json",
            FileName = "adblock-rules.json"
        };
        if (dialog.ShowDialog() != true) return;
        ResultText.Text = await _vm.ExportRulesAsync(dialog.FileName);
    }

    private async void ImportRules_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入拦截规则",
            Filter = "规则文件|*.json"
        };
        if (dialog.ShowDialog() != true) return;
        ResultText.Text = await _vm.ImportRulesAsync(dialog.FileName);
    }
}
