/*
 * Keeps a history of clipboard text by polling the system clipboard from a timer thread, holding
 * up to MaxItems entries with the newest first. Each poll reads the clipboard on the UI dispatcher
 * and skips empty text or text that matches the last seen value. It then inserts the new item,
 * trims the oldest unpinned entries and saves the first 60 items as JSON under local application
 * data. The file is loaded once in the constructor, which restores the items, the last seen text
 * and the id counter. Polling, copying and clearing all share _lastText, and that value decides
 * what the next poll records.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelneRia.Services;

/// <summary>剪贴板记录项</summary>
public class ClippyItem
{
    public long Id { get; set; }
    public DateTime Time { get; set; }
    public string Text { get; set; } = "";
    public bool Pinned { get; set; }
    public string TimeDisplay => Time.ToString("HH:mm:ss");
}

/// <summary>剪贴板助手：轮询系统剪贴板记录历史（持久化），支持一键复制回剪贴板/置顶/清空。
/// 注：轮询剪贴板（每 1.5s），因 WPF 剪贴板无文本变化事件。</summary>
public partial class ClippyService : ObservableObject, IDisposable
{
    private const int MaxItems = 120;
    public ObservableCollection<ClippyItem> Items { get; } = new();
    [ObservableProperty] private string _status = "监听中";
    [ObservableProperty] private bool _isWatching = true;

    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Text of the most recent record; polling compares against it, so only consecutive duplicates
    /// are skipped and text seen earlier is recorded again.
    /// </summary>
    private string _lastText = "";
    private long _seq;
    private readonly string _storePath;
    private readonly object _lock = new();

    public ClippyService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneRia");
        Directory.CreateDirectory(dir);
        _storePath = Path.Combine(dir, "clipboard_history.json");
        LoadPersisted();
        // The first poll runs 1.5 seconds after construction. The callback runs on a thread-pool
        // thread, which is why the reads and updates below go through the dispatcher.
        _timer = new System.Threading.Timer(_ => PollClipboard(), null, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(1.5));
    }

    private void PollClipboard()
    {
        if (!IsWatching) return;
        try
        {
            // Clipboard access and collection changes are marshalled onto the UI thread. Trimming
            // makes texts that differ only in surrounding whitespace count as the same.
            var text = Application.Current.Dispatcher.Invoke(() => Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "");
            if (text.Length == 0 || text == _lastText) return;
            _lastText = text;
            lock (_lock)
            {
                // The id increments under the lock; because loading resumes from the largest
                // stored id, ids stay unique across restarts.
                _seq++;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Items.Insert(0, new ClippyItem { Id = _seq, Text = text, Time = DateTime.Now });
                    // Pinned items are never trimmed: the oldest unpinned one goes.
                    while (Items.Count > MaxItems && Items.LastOrDefault(i => !i.Pinned) is { } old) Items.Remove(old);
                    Status = $"已记录 {Items.Count} 条";
                    SavePersisted();
                });
            }
        }
        catch { /* 剪贴板被占用时忽略 */ }
    }

    /// <summary>把某条放回剪贴板（一键复制）</summary>
    public void CopyToClipboard(ClippyItem item)
    {
        // Setting _lastText to the copied text stops the next poll from recording it as a new
        // item.
        try { Clipboard.SetText(item.Text); _lastText = item.Text; Status = "已复制到剪贴板"; } catch { Status = "复制失败：剪贴板被其他程序占用"; }
    }

    /// <summary>Pinning moves the item to the top; Clear keeps pinned items.</summary>
    public void TogglePin(ClippyItem item) { item.Pinned = !item.Pinned; if (item.Pinned) Items.Move(Items.IndexOf(item), 0); SavePersisted(); }
    /// <summary>
    /// Resetting _lastText lets the current clipboard content be recorded again on the next poll.
    /// </summary>
    public void Clear() { foreach (var i in Items.Where(i => !i.Pinned).ToList()) Items.Remove(i); _lastText = ""; Status = "已清空"; SavePersisted(); }
    public void SetWatching(bool on) { IsWatching = on; Status = on ? "监听中" : "已暂停"; }

    private void SavePersisted()
    {
        try
        {
            // Only the first 60 items are written, so at most 60 come back after a restart even
            // though memory holds up to 120.
            var toSave = Items.Take(60).ToList();
            File.WriteAllText(_storePath, JsonSerializer.Serialize(toSave));
        }
        catch { }
    }

    private void LoadPersisted()
    {
        try
        {
            if (!File.Exists(_storePath)) return;
            var list = JsonSerializer.Deserialize<List<ClippyItem>>(File.ReadAllText(_storePath));
            if (list == null) return;
            foreach (var it in list.Take(MaxItems)) Items.Add(it);
            if (Items.Count > 0) _lastText = Items[0].Text;
            _seq = Items.Count > 0 ? Items.Max(i => i.Id) : 0;
        }
        catch { }
    }

    public void Dispose()
    {
        _timer.Dispose();
        // Saves once more after the timer is stopped, so the final state is written.
        SavePersisted();
    }
}
