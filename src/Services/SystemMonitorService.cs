using System.Diagnostics;
using System.Net.NetworkInformation;

namespace SelneRia.Services;

/// <summary>
/// Live CPU, memory, GPU and network figures. Sample runs on the UI thread once a second, so the
/// counters are created once in the constructor and each figure that cannot be read is 0.
/// </summary>
public class SystemMonitorService : ISystemMonitorService
{
    private readonly PerformanceCounter? _cpu;
    /// <summary>Null when the "GPU Engine" category is missing (no WDDM 2 GPU or older Windows).</summary>
    private readonly PerformanceCounterCategory? _gpuEngine;
    /// <summary>
    /// GPU engine instances come and go with the processes using the GPU, so the whole category is
    /// read once per sample and each instance is compared with its reading from the previous one.
    /// </summary>
    private Dictionary<string, CounterSample> _lastGpu = new();
    private readonly Stopwatch _netClock = new();
    private long _lastReceived, _lastSent;

    public SystemMonitorService()
    {
        try
        {
            _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first reading of a rate counter is always 0; this primes it for the first sample.
            _cpu.NextValue();
        }
        catch { _cpu = null; }

        try
        {
            if (PerformanceCounterCategory.Exists("GPU Engine"))
                _gpuEngine = new PerformanceCounterCategory("GPU Engine");
        }
        catch { _gpuEngine = null; }
    }

    public MonitorSample Sample()
    {
        var s = new MonitorSample();

        try { s.CpuUsage = _cpu?.NextValue() ?? 0; } catch { }

        try { s.MemoryUsage = SystemInfoService.ReadMemoryStatus().dwMemoryLoad; } catch { }

        try { s.GpuUsage = SampleGpu(); } catch { }

        try
        {
            var (received, sent) = ReadNetworkBytes();
            // No rate on the first sample: there is nothing to compare with yet.
            if (_netClock.IsRunning && _netClock.Elapsed.TotalSeconds > 0)
            {
                var seconds = _netClock.Elapsed.TotalSeconds;
                s.NetDownloadKbps = Math.Max(0, received - _lastReceived) / 1024.0 / seconds;
                s.NetUploadKbps = Math.Max(0, sent - _lastSent) / 1024.0 / seconds;
            }
            _lastReceived = received;
            _lastSent = sent;
            _netClock.Restart();
        }
        catch { }

        return s;
    }

    /// <summary>
    /// Sum of the 3D engine utilisation over all processes, clamped to 100. An instance seen for
    /// the first time adds nothing until the next sample.
    /// </summary>
    private double SampleGpu()
    {
        if (_gpuEngine == null) return 0;
        var current = new Dictionary<string, CounterSample>();
        double total = 0;
        var data = _gpuEngine.ReadCategory()["Utilization Percentage"];
        if (data == null) return 0;
        foreach (InstanceData instance in data.Values)
        {
            if (!instance.InstanceName.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;
            current[instance.InstanceName] = instance.Sample;
            if (_lastGpu.TryGetValue(instance.InstanceName, out var last))
                total += CounterSample.Calculate(last, instance.Sample);
        }
        _lastGpu = current;
        return Math.Min(100, total);
    }

    private static (long Received, long Sent) ReadNetworkBytes()
    {
        long received = 0, sent = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var stats = nic.GetIPStatistics();
            received += stats.BytesReceived;
            sent += stats.BytesSent;
        }
        return (received, sent);
    }
}
