/*
 * Backs a utility screen with three panels: clipboard history through ClippyService, app search
 * and launch through QuickLaunchService, and context-menu management through ContextMenuService.
 * Each panel the view model fills keeps an observable collection and a status string for the view
 * to bind to. Quick-launch results are rebuilt whenever SearchText changes. Each context-menu
 * change that goes ahead ends by reloading MenuItems from the service.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelneRia.Services;

namespace SelneRia.ViewModels
{
    public partial class UtilityViewModel : ObservableObject
    {
        private readonly QuickLaunchService _ql;
        private readonly ContextMenuService _ctx;

        // ---- 剪贴板 ----
        public ClippyService          Clippy { get; }


        [ObservableProperty]
        private string _searchText = "";

        /// <summary>
        /// Cleared and refilled in place, never replaced, because the property is get-only and the
        /// view binds to this one instance.
        /// </summary>
        public ObservableCollection<LaunchItem> QuickResults { get; } = new();

        [ObservableProperty]
        private string _quickStatus = "输入关键字搜索并启动应用";

        // ---- 右键菜单 ----
        [ObservableProperty]
        private string _menuStatus = "";

        [ObservableProperty]
        private ContextMenuItem? _selectedMenu;

        public ObservableCollection<ContextMenuItem> MenuItems { get; } = new();

        public UtilityViewModel(ClippyService clippy, QuickLaunchService ql, ContextMenuService ctx)
        {
            Clippy = clippy;
            _ql = ql;
            _ctx = ctx;

            // Fills both lists before the view first shows; with SearchText still empty, the quick
            // list holds whatever Search returns for "".
            RefreshQuick();
            RefreshMenus();
        }

        // ---- 剪贴板命令 ----
        [RelayCommand]
        private void CopyClip(ClippyItem? item)
        {
            // The command parameter may be null when nothing is bound, and a null item is ignored.
            if (item != null) Clippy.CopyToClipboard(item);
        }

        [RelayCommand]
        private void PinClip(ClippyItem? item)
        {
            if (item != null) Clippy.TogglePin(item);
        }

  

        [RelayCommand]
        private void ClearClip() => Clippy.Clear();

        /// <summary>
        /// Reads the current IsWatching and passes its opposite, so each call flips clipboard
        /// watching.
        /// </summary>
        [RelayCommand]
        private void ToggleWatch() => Clippy.SetWatching(!Clippy.IsWatching);

        // ---- 快速启动命令 ----
        [RelayCommand]
        private void RefreshQuick()
        {
            QuickResults.Clear();
            foreach (var item in _ql.Search(SearchText))
                QuickResults.Add(item);
            // For example, three matches give a status with the count 3; zero matches give the
            // no-match text.
            QuickStatus = QuickResults.Count > 0
                ? $"匹配 {QuickResults.Count} 项，点击启动"
                : "未匹配到应用";
        }

        /// <summary>
        /// The toolkit calls this after each SearchText change, so every edit to the search box
        /// reruns the search.
        /// </summary>
        partial void OnSearchTextChanged(string value) => RefreshQuick();

        [RelayCommand]
        private void LaunchQuick(LaunchItem? item)
        {
            if (item == null) return;
            // Launch reports success as a bool, and the status names the item either way.
            QuickStatus = _ql.Launch(item.Path) ? "已启动: " + item.Name : "启动失败: " + item.Name;
        }

        // ---- 右键菜单命令 ----
        [RelayCommand]
        private void RefreshMenus()
        {
            MenuItems.Clear();
            foreach (var item in _ctx.GetAll())
                MenuItems.Add(item);
            MenuStatus = $"共发现 {MenuItems.Count} 项右键菜单";
        }

        [RelayCommand]
        private void DisableMenu()
        {
            // Returns before RefreshMenus, so the list is left untouched when nothing is selected.
            if (SelectedMenu == null) { MenuStatus = "请先选择一个菜单项"; return; }
            try { _ctx.Disable(SelectedMenu); MenuStatus = "已禁用: " + SelectedMenu.DisplayName; }
            catch (UnauthorizedAccessException ex) { MenuStatus = ex.Message; }
            // Only UnauthorizedAccessException is caught, and its message becomes the status. The
            // reload runs after success or that failure.
            RefreshMenus();
        }

        [RelayCommand]
        private void EnableMenu()
        {
            if (SelectedMenu == null) { MenuStatus = "请先选择一个菜单项"; return; }
            try { _ctx.Enable(SelectedMenu); MenuStatus = "已启用: " + SelectedMenu.DisplayName; }
            catch (UnauthorizedAccessException ex) { MenuStatus = ex.Message; }
            RefreshMenus();
        }

        [RelayCommand]
        private void RemoveMenu()
        {
            if (SelectedMenu == null) { MenuStatus = "请先选择一个菜单项"; return; }
            // 删除是不可逆操作，先做一次确认以避免误删。
            var ok = System.Windows.MessageBox.Show(
                "确定删除右键菜单项「" + SelectedMenu.DisplayName + "」吗？此操作不可撤销。",
                "确认删除", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
            // Declining returns without calling the service or reloading the list.
            if (!ok) return;
            try { _ctx.Remove(SelectedMenu); MenuStatus = "已删除: " + SelectedMenu.DisplayName; }
            catch (UnauthorizedAccessException ex) { MenuStatus = ex.Message; }
            RefreshMenus();
        }

        [RelayCommand]
        private void AddWelbenoMenu()
        {
            // AddOpenWithWelbeno reports failure through its return value, not an exception, so there
            // is no try block.
            MenuStatus = _ctx.AddOpenWithWelbeno() ? "已添加「用葫芦电脑工具打开」菜单" : "添加失败";
            // Reloads whether adding succeeded or not.
            RefreshMenus();
        }

        [RelayCommand]
        private void RemoveWelbenoMenu()
        {
            MenuStatus = _ctx.RemoveOpenWithWelbeno() ? "已移除「用葫芦电脑工具打开」菜单" : "移除失败";
            // As with adding, the list reloads whatever the outcome.
            RefreshMenus();
        }

        /// <summary>
        /// Passes straight to the service and leaves MenuStatus unchanged.
        /// </summary>
        [RelayCommand]
        private void OpenRegistry() => _ctx.OpenRegistry();
    }
}
