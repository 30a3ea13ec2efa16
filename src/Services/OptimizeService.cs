/*
 * Builds a PC health report by scoring five areas on a 0–100 scale and averaging the scores into a
 * rating. The areas are junk size from the clean service, enabled startup items, free space on the
 * system drive, committed memory, and a boot-time estimate from the event log. The class also
 * trims working sets, creates a restore point, opens the restore UI, and ranks enabled startup
 * items by a name/source rule. The two injected services are only read. ScanHealthAsync calls each
 * once, and GetStartupAdviceAsync calls the startup list again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelneRia.Services;

/// <summary>系统优化：电脑体检、内存清理、开机加速、启动分析、系统还原。</summary>
public class OptimizeService
{
    private readonly ISystemCleanService _cleanService;
    private readonly IStartupManagerService _startupService;

    /// <summary>
    /// With both sizes -1, Windows removes as many pages as it can from that process's working set,
    /// which is what CleanMemory depends on.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(IntPtr proc, nint min, nint max);

    public OptimizeService(ISystemCleanService cleanService, IStartupManagerService startupService)
    {
        _cleanService = cleanService;
        _startupService = startupService;
    }

    /// <summary>电脑体检：综合垃圾、启动项、磁盘、内存。</summary>
    public async Task<HealthReport> ScanHealthAsync()
    {
        // Items are added in the fixed order junk, startup, disk, memory, boot. The first four
        // areas each add a zero-scored "检测失败" item if they throw, so one failure never aborts the
        // report.
        var r = new HealthReport();

        // 垃圾
        try
        {
            var targets = await _cleanService.ScanAsync();
            // Bytes are integer-divided to whole MB, so 1,572,864,000 bytes gives 1500, which is
            // not above 1500 and scores 70.
            var totalMb = targets.Sum(t => t.Size) / 1048576;
            // Status suffix and Level follow the score, e.g. 800 MB gives 70, "可清理" and "关注";
            // Suggestion changes exactly when the score drops below 100.
            var score = totalMb > 1500 ? 45 : totalMb > 500 ? 70 : 100;
            r.Items.Add(new HealthItem { Name = "系统垃圾", Score = score, Status = $"垃圾约 {totalMb} MB" + (score < 60 ? "，建议尽快清理" : score < 80 ? "，可清理" : "，状态良好"), Suggestion = totalMb > 500 ? "前往「系统清理」执行清理" : "无需处理", Level = Level(score < 60, score < 80) });
        }
        catch { r.Items.Add(new HealthItem { Name = "系统垃圾", Score = 0, Status = "检测失败" }); }

        // 启动项
        try
        {
            var items = await _startupService.GetStartupItemsAsync();
            // Only enabled items count; disabled ones never affect the score.
            var enabled = items.Count(i => i.IsEnabled);
            // 16 or more scores 50, 9–15 scores 75, 0–8 scores 100; Level uses these cut points
            // directly rather than the score.
            var score = enabled > 15 ? 50 : enabled > 8 ? 75 : 100;
            r.Items.Add(new HealthItem { Name = "启动项", Score = score, Status = $"启动项 {enabled} 个" + (score < 60 ? "，过多影响开机" : score < 80 ? "，偏多" : "，状态良好"), Suggestion = enabled > 8 ? "前往「启动项管理」精简" : "无需处理", Level = Level(enabled > 15, enabled > 8) });
        }
        catch { r.Items.Add(new HealthItem { Name = "启动项", Score = 0, Status = "检测失败" }); }

        // 磁盘
        try
        {
            // The measured drive is the root of the system directory, whatever its letter.
            var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Environment.SystemDirectory)!);
            // Integer division truncates, so 19.9 GB counts as 19 and scores 75; below 8 GB scores
            // 40.
            var freeGb = drive.AvailableFreeSpace / 1073741824;
            var score = freeGb < 8 ? 40 : freeGb < 20 ? 75 : 100;
            r.Items.Add(new HealthItem { Name = "磁盘空间", Score = score, Status = $"C 盘剩余 {freeGb} GB" + (score < 60 ? "，严重不足" : score < 80 ? "，偏少" : "，充足"), Suggestion = freeGb < 8 ? "使用磁盘工具清理大文件" : "无需处理", Level = Level(freeGb < 8, freeGb < 20) });
        }
        catch { r.Items.Add(new HealthItem { Name = "磁盘空间", Score = 0, Status = "检测失败" }); }

        // 内存
        try
        {
            using var mem = new PerformanceCounter("Memory", "% Committed Bytes In Use");
            var usage = mem.NextValue();
            // Upper bounds are inclusive: exactly 70% still scores 100, exactly 85% scores 70, and
            // only above 85 scores 45.
            var score = usage <= 70 ? 100 : usage <= 85 ? 70 : 45;
            r.Items.Add(new HealthItem { Name = "内存", Score = score, Status = $"内存占用 {usage:0}%" + (score < 60 ? "，过高" : score < 80 ? "，偏高" : "，正常"), Suggestion = usage > 85 ? "可执行内存清理释放缓存" : "无需处理", Level = Level(usage > 85, usage > 70) });
        }
        catch { r.Items.Add(new HealthItem { Name = "内存", Score = 0, Status = "检测失败" }); }

        // 开机速度（记录）
        try
        {
            // EstimateBootSeconds catches its own errors and falls back to 40 seconds, which
            // scores 70.
            var boot = EstimateBootSeconds();
            var score = boot <= 30 ? 100 : boot <= 60 ? 70 : 50;
            r.Items.Add(new HealthItem { Name = "开机速度", Score = score, Status = $"开机约 {boot} 秒" + (score < 60 ? "，偏慢" : score < 80 ? "，一般" : "，较快"), Suggestion = boot > 60 ? "精简启动项与清理垃圾可提速" : "无需处理", Level = Level(boot > 60, boot > 30) });
        }
        catch { }

        // Failed areas count as 0 in the average, which is truncated: 100, 70, 100, 70, 100
        // average 88, rated "良好".
        r.TotalScore = r.Items.Count > 0 ? (int)r.Items.Average(i => i.Score) : 0;
        r.Rating = r.TotalScore >= 90 ? "非常健康" : r.TotalScore >= 70 ? "良好" : r.TotalScore >= 50 ? "一般" : "需优化";
        return r;
    }

    /// <summary>从事件日志估算开机秒数（6005 启动 - 6006 关闭）。</summary>
    private static int EstimateBootSeconds()
    {
        // Any failure reading the System log ends in the 40-second default.
        try
        {
            DateTime? start = null, end = null;
            using var log = new EventLog("System");
            // Walks back from the newest entry over at most 119 entries (Count 1000 visits 999
            // down to 881). Each match overwrites, so start and end end up as the oldest matching
            // entries in that window.
            for (var i = log.Entries.Count - 1; i >= 0 && i > log.Entries.Count - 120; i--)
            {
                var e = log.Entries[i];
                // InstanceId carries the qualifier bits above the low 16, which hold the event number.
                if ((e.InstanceId & 0xFFFF) == 6005) start = e.TimeGenerated;
                if ((e.InstanceId & 0xFFFF) == 6006) end = e.TimeGenerated;
            }
            // A value is returned only when start is later than end, and it is floored at 5: a
            // 3-second gap returns 5, and a window missing either event returns 40.
            if (start.HasValue && end.HasValue && start.Value > end.Value)
                return Math.Max(5, (int)(start.Value - end.Value).TotalSeconds);
        }
        catch { }
        return 40;
    }

    /// <summary>
    /// The first flag wins: (true, true) gives "需处理", (false, true) gives "关注", neither gives "正常".
    /// </summary>
    private static string Level(bool severe, bool warn) => severe ? "需处理" : warn ? "关注" : "正常";

    /// <summary>内存清理：释放进程工作集。</summary>
    public int CleanMemory()
    {
        var freed = 0;
        // Processes whose Handle cannot be opened throw and are skipped; every Process object is
        // disposed in finally either way.
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // The API's bool result is discarded, so freed counts calls made rather than
                // confirmed trims.
                SetProcessWorkingSetSize(p.Handle, -1, -1);
                freed++;
            }
            catch { }
            finally { p.Dispose(); }
        }
        return freed;
    }

    /// <summary>创建系统还原点。</summary>
    public bool CreateRestorePoint(string description)
    {
        try
        {
            // Any WMI failure, such as the SystemRestore class being unavailable, is caught and
            // reported as false.
            using var mc = new System.Management.ManagementClass(@"\\.\root\default:SystemRestore");
            var inParams = mc.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = description;
            inParams["RestorePointType"] = 12;
            inParams["EventType"] = 100;
            // ReturnValue 0 is success; any other code means Windows made no restore point.
            using var result = mc.InvokeMethod("CreateRestorePoint", inParams, null);
            return Convert.ToInt64(result["ReturnValue"]) == 0;
        }
        catch { return false; }
    }

    /// <summary>打开系统还原界面。</summary>
    public void OpenRestore()
    {
        // Shell execute resolves rstrui.exe by name; start failures are not caught and reach the
        // caller.
        Process.Start(new ProcessStartInfo { FileName = "rstrui.exe", UseShellExecute = true });
    }

    /// <summary>启动项分析与建议：返回每个启动项的建议禁用/保留标记（用于 UI）。</summary>
    public async Task<List<StartupAdvice>> GetStartupAdviceAsync()
    {
        var items = await _startupService.GetStartupItemsAsync();
        return items
            .Where(i => i.IsEnabled)
            .Select(i => new StartupAdvice { Item = i, Impact = ClassifyImpact(i) })
            .OrderByDescending(a => a.Impact == "高" ? 3 : a.Impact == "中" ? 2 : 1)
            .ToList();
    }

    private static string ClassifyImpact(StartupItem item)
    {
        // Lower-casing makes the keyword test case-insensitive; "FooUpdater" contains "update" and
        // is rated 高 whatever its source.
        var name = item.Name.ToLowerInvariant();
        if (name.Contains("updater") || name.Contains("update") || name.Contains("uninstall") || name.Contains("auto"))
            return "高";
        // Without a keyword, only the machine Run key and the common startup folder give 中; all
        // other sources give 低.
        if (item.Source == StartupSource.MachineRun || item.Source == StartupSource.CommonStartupFolder)
            return "中";
        return "低";
    }
}

/// <summary>
/// Pairs a startup item with its impact label. Advice is recomputed from Impact on each read, and
/// any label other than 高 or 中 gets the keep-it text.
/// </summary>
public class StartupAdvice
{
    public StartupItem Item { get; set; } = null!;
    public string Impact { get; set; } = "低";
    public string Advice => Impact switch { "高" => "建议禁用（常见为更新器/后台驻留）", "中" => "可视需要禁用", _ => "一般可保留" };
}

/// <summary>电脑体检结果。</summary>
public class HealthReport
{
    /// <summary>
    /// Get-only list that ScanHealthAsync appends to in area order.
    /// </summary>
    public List<HealthItem> Items { get; } = new();
    public int TotalScore { get; set; }
    public string Rating { get; set; } = "";
}

/// <summary>
/// One scored health area; a failed area carries Score 0 and leaves Suggestion and Level empty.
/// </summary>
public class HealthItem
{
    public string Name { get; set; } = "";
    public int Score { get; set; }
    public string Status { get; set; } = "";
    public string Suggestion { get; set; } = "";
    public string Level { get; set; } = "";
}
