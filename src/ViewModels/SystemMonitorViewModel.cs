/*
 * Keeps rolling CPU, memory and GPU usage plus network rates, and turns them into display text and
 * polyline points for trend charts. Each Sample call takes one reading from the service, updates
 * the raw properties, refreshes the derived strings, appends to three bounded histories and
 * rebuilds the point collections. Timing comes from the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SelneRia.Services;

namespace SelneRia.ViewModels;

/// <summary>
/// 系统监控视图模型 - CPU / 内存 / GPU 使用率、网络实时速率及趋势图
/// </summary>
public partial class SystemMonitorViewModel : ObservableObject
{
    private const int HistoryLength = 60; // 60 样本窗口, 与 600px 宽度对应

    private readonly ISystemMonitorService _monitorService;
    private readonly List<double> _cpuHistory = new();
    private readonly List<double> _memHistory = new();
    private readonly List<double> _gpuHistory = new();

    [ObservableProperty] private double _cpuUsage;
    [ObservableProperty] private double _memoryUsage;
    [ObservableProperty] private double _gpuUsage;
    [ObservableProperty] private double _netDownloadKbps;
    [ObservableProperty] private double _netUploadKbps;
    [ObservableProperty] private PointCollection _cpuPoints = new();
    [ObservableProperty] private PointCollection _memPoints = new();
    [ObservableProperty] private PointCollection _gpuPoints = new();

    public SystemMonitorViewModel(ISystemMonitorService monitorService)
    {
        _monitorService = monitorService;
    }

    public string CpuDisplay => $"{CpuUsage:0}%";
    public string MemoryDisplay => $"{MemoryUsage:0}%";
    public string GpuDisplay => GpuUsage > 0 ? $"{GpuUsage:0}%" : "—";
    public string DownloadDisplay => FormatRate(NetDownloadKbps);
    public string UploadDisplay => FormatRate(NetUploadKbps);

    /// <summary>一次采样, 由外部定时器驱动.</summary>
    public void Sample()
    {
        var s = _monitorService.Sample();
        CpuUsage = s.CpuUsage;
        MemoryUsage = s.MemoryUsage;
        GpuUsage = s.GpuUsage;
        NetDownloadKbps = s.NetDownloadKbps;
        NetUploadKbps = s.NetUploadKbps;

        // The display strings are computed properties with no notifications of their own, so they
        // must be raised here after the raw values change.
        OnPropertyChanged(nameof(CpuDisplay));
        OnPropertyChanged(nameof(MemoryDisplay));
        OnPropertyChanged(nameof(GpuDisplay));
        OnPropertyChanged(nameof(DownloadDisplay));
        OnPropertyChanged(nameof(UploadDisplay));

        _cpuHistory.Add(CpuUsage);
        _memHistory.Add(MemoryUsage);
        _gpuHistory.Add(GpuUsage);
        // Each list drops its oldest entry once it exceeds HistoryLength, so at most 60 samples
        // are kept.
        if (_cpuHistory.Count > HistoryLength) _cpuHistory.RemoveAt(0);
        if (_memHistory.Count > HistoryLength) _memHistory.RemoveAt(0);
        if (_gpuHistory.Count > HistoryLength) _gpuHistory.RemoveAt(0);

        // New collections are assigned rather than modified in place, so each setter raises a
        // change notification.
        CpuPoints = BuildPoints(_cpuHistory, "#16a34a");
        MemPoints = BuildPoints(_memHistory, "#FF8C00");
        GpuPoints = BuildPoints(_gpuHistory, "#2563eb");
    }

    private PointCollection BuildPoints(List<double> values, string color)
    {
        var pts = new PointCollection();
        double width = 600, height = 140;
        for (int i = 0; i < values.Count; i++)
        {
            // The newest sample is placed at x = 600 and each older one 10 px further left. With
            // 60 samples, the oldest is at 600 - 59*10 = 10.
            double x = width - (values.Count - 1 - i) * (width / HistoryLength);
            // Values are clamped to 0–100 and inverted because y grows downward. For example, 75%
            // gives 140 - 0.75*140 = 35, and 120% is drawn as 100, at y = 0.
            double y = height - Math.Min(100, Math.Max(0, values[i])) / 100.0 * height;
            pts.Add(new System.Windows.Point(x, y));
        }
        return pts;
    }

    private static string FormatRate(double kbps)
    {
        // The rate is in kilobytes per second: 2048 shows as 2.0 MB/s and 512 shows as 512 KB/s.
        return kbps >= 1024 ? $"{kbps / 1024:0.0} MB/s" : $"{kbps:0} KB/s";
    }
}
