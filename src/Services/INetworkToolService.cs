namespace SelneRia.Services;

public class NetworkAdapter
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string MacAddress { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string Dns { get; set; } = "";
    public long SpeedMbps { get; set; }
}

public class PortInfo
{
    public string Protocol { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public int LocalPort { get; set; }
    public string RemoteAddress { get; set; } = "";
    public int RemotePort { get; set; }
    public string State { get; set; } = "";
}

public class PingResult
{
    public string Host { get; set; } = "";
    public int Sent { get; set; }
    public int Received { get; set; }
    public int LostPercent { get; set; }
    public double AvgMs { get; set; }
    public double MinMs { get; set; }
    public double MaxMs { get; set; }
    /// <summary>Non-empty when the ping could not run at all (for example an unknown host).</summary>
    public string Error { get; set; } = "";
}

public class SpeedTestResult
{
    /// <summary>"完成" on success; otherwise the failure text shown as is.</summary>
    public string Status { get; set; } = "";
    public int Threads { get; set; }
    public double DownloadedMB { get; set; }
    public double ElapsedMs { get; set; }
    public double SpeedMbps { get; set; }
}

public interface INetworkToolService
{
    Task<List<NetworkAdapter>> GetNetworkAdaptersAsync();
    Task<List<string>> DnsQueryAsync(string host);
    Task<List<PortInfo>> GetPortsAsync();
    Task<PingResult> PingAsync(string host, int count);
    Task<SpeedTestResult> SpeedTestMultiAsync(string url, int threads);
    /// <summary>One round-trip time in ms per ping; 0 for a failed or timed-out ping.</summary>
    Task<List<double>> PingTraceAsync(string host, int count);
}
