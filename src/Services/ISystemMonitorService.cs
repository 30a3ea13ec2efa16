namespace SelneRia.Services;

/// <summary>一次监控采样。</summary>
public class MonitorSample
{
    public double CpuUsage { get; set; }
    public double MemoryUsage { get; set; }
    /// <summary>0 where no GPU counter exists.</summary>
    public double GpuUsage { get; set; }
    public double NetDownloadKbps { get; set; }
    public double NetUploadKbps { get; set; }
}

public interface ISystemMonitorService
{
    MonitorSample Sample();
}
