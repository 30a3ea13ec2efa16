/*
 * Wraps the .NET networking APIs for the tool pages: adapter listing, DNS lookup, a socket table,
 * ping statistics, a ping latency trace and a parallel download speed test. The operating-system
 * queries for adapters and ports are synchronous, so they run on the thread pool through Task.Run.
 * PingAsync and PingTraceAsync both go through SendAsync, which turns one ping into a round-trip
 * time or null. SpeedTestMultiAsync starts several DownloadAsync calls that share the one
 * HttpClient field, which is the only state kept between calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SelneRia.Services;

public class NetworkToolService : INetworkToolService
{
    /// <summary>Shared by every speed-test download, so parallel threads reuse one connection pool.</summary>
    private readonly HttpClient _http = new();

    /// <summary>
    /// Only adapters that are up and not loopback are listed; IP and gateway keep IPv4 addresses
    /// only, while DNS lists every address family.
    /// </summary>
    public Task<List<NetworkAdapter>> GetNetworkAdaptersAsync() => Task.Run(() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n =>
            {
                var ip = n.GetIPProperties();
                // Speed is -1 where the OS does not report it; that shows as 0.
                long speed = 0;
                // Speed is in bits per second and integer division gives whole megabits, so
                // 100,000,000 becomes 100; if reading it throws, 0 stays.
                try { speed = Math.Max(0, n.Speed) / 1_000_000; } catch { }
                // The MAC is written as uppercase hex pairs joined by "-", and an adapter with no
                // physical address gets an empty string.
                return new NetworkAdapter
                {
                    Name = n.Name,
                    Description = n.Description,
                    Type = n.NetworkInterfaceType.ToString(),
                    MacAddress = string.Join("-", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                    IpAddress = string.Join(", ", ip.UnicastAddresses
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(a => a.Address.ToString())),
                    Gateway = string.Join(", ", ip.GatewayAddresses
                        .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Select(g => g.Address.ToString())),
                    Dns = string.Join(", ", ip.DnsAddresses.Select(d => d.ToString())),
                    SpeedMbps = speed
                };
            })
            .ToList());

    public async Task<List<string>> DnsQueryAsync(string host)
    {
        // The host is trimmed before it is resolved; nothing here catches, so a name that does not
        // resolve throws to the caller.
        var addresses = await Dns.GetHostAddressesAsync(host.Trim());
        return addresses.Select(a => a.ToString()).ToList();
    }

    public Task<List<PortInfo>> GetPortsAsync() => Task.Run(() =>
    {
        var props = IPGlobalProperties.GetIPGlobalProperties();
        // Connections carry both endpoints; the listeners added next fill only the local side, so
        // their remote fields keep their defaults.
        var list = props.GetActiveTcpConnections().Select(c => new PortInfo
        {
            Protocol = "TCP",
            LocalAddress = c.LocalEndPoint.Address.ToString(),
            LocalPort = c.LocalEndPoint.Port,
            RemoteAddress = c.RemoteEndPoint.Address.ToString(),
            RemotePort = c.RemoteEndPoint.Port,
            State = c.State.ToString()
        }).ToList();
        list.AddRange(props.GetActiveTcpListeners().Select(l => new PortInfo
        {
            Protocol = "TCP", LocalAddress = l.Address.ToString(), LocalPort = l.Port, State = "Listen"
        }));
        // UDP has no connection state, so its listeners keep State empty.
        list.AddRange(props.GetActiveUdpListeners().Select(l => new PortInfo
        {
            Protocol = "UDP", LocalAddress = l.Address.ToString(), LocalPort = l.Port
        }));
        return list;
    });

    public async Task<PingResult> PingAsync(string host, int count)
    {
        var result = new PingResult { Host = host };
        var times = new List<double>();
        using var ping = new Ping();
        try
        {
            // Pings go back to back with no pause; a count of 0 or less sends nothing and leaves
            // Sent at 0.
            for (int i = 0; i < count; i++)
            {
                var rtt = await SendAsync(ping, host);
                // Sent counts every attempt, timeouts included, while only successful replies add
                // a time.
                result.Sent++;
                if (rtt.HasValue) times.Add(rtt.Value);
            }
        }
        catch (PingException ex)
        {
            // The outer exception only says "an exception occurred during a Ping request"; the
            // inner one names the cause (for example an unknown host).
            Exception inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            // The result is returned as it stands, with Sent possibly partial and no received
            // count or times filled in.
            result.Error = inner.Message;
            return result;
        }
        result.Received = times.Count;
        // For example, 4 sent and 3 received give (4 − 3) × 100 / 4 = 25; the guard avoids
        // dividing by zero.
        result.LostPercent = result.Sent == 0 ? 0 : (result.Sent - result.Received) * 100 / result.Sent;
        if (times.Count > 0)
        {
            result.AvgMs = times.Average();
            result.MinMs = times.Min();
            result.MaxMs = times.Max();
        }
        return result;
    }

    public async Task<SpeedTestResult> SpeedTestMultiAsync(string url, int threads)
    {
        threads = Math.Max(1, threads);
        var result = new SpeedTestResult { Threads = threads };
        var sw = Stopwatch.StartNew();
        try
        {
            // Every download fetches the same URL at once, and the stopwatch covers them all; if
            // any one fails, WhenAll throws and the catch below sets only the status.
            var sizes = await Task.WhenAll(Enumerable.Range(0, threads).Select(_ => DownloadAsync(url)));
            sw.Stop();
            long total = sizes.Sum();
            result.DownloadedMB = total / 1024d / 1024d;
            result.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            // Bytes × 8 / seconds / 1e6 gives decimal megabits per second, so 25,000,000 bytes in
            // 2 s give 100. DownloadedMB above divides by 1024² instead.
            result.SpeedMbps = sw.Elapsed.TotalSeconds > 0 ? total * 8d / sw.Elapsed.TotalSeconds / 1e6 : 0;
            result.Status = "完成";
        }
        catch (Exception ex)
        {
            result.Status = "测速失败: " + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// One value is recorded per attempt, with 0 standing for a failed or timed-out ping, so the
    /// list always holds count points.
    /// </summary>
    public async Task<List<double>> PingTraceAsync(string host, int count)
    {
        var points = new List<double>();
        using var ping = new Ping();
        for (int i = 0; i < count; i++)
        {
            // There is a 300 ms gap between pings, but none before the first.
            if (i > 0) await Task.Delay(300);
            double rtt = 0;
            // A PingException also records 0; any other exception propagates to the caller.
            try { rtt = await SendAsync(ping, host) ?? 0; }
            catch (PingException) { }
            points.Add(rtt);
        }
        return points;
    }

    /// <summary>
    /// Round-trip time of one ping, null when it failed or timed out. The reply reports whole
    /// milliseconds, so a sub-millisecond reply (0, as on loopback) takes the measured elapsed time
    /// instead: callers read 0 as a failure.
    /// </summary>
    private static async Task<double?> SendAsync(Ping ping, string host)
    {
        var sw = Stopwatch.StartNew();
        // Each ping waits at most 2000 ms.
        var reply = await ping.SendPingAsync(host, 2000);
        sw.Stop();
        if (reply.Status != IPStatus.Success) return null;
        // For example, a RoundtripTime of 0 with 0.4 ms measured gives 0.4; the 0.01 floor keeps a
        // success above 0.
        return reply.RoundtripTime > 0 ? reply.RoundtripTime : Math.Max(sw.Elapsed.TotalMilliseconds, 0.01);
    }

    /// <summary>Reads the whole body and returns its byte count; a non-success status code throws.</summary>
    private async Task<long> DownloadAsync(string url)
    {
        // With ResponseHeadersRead the body is streamed instead of buffered, and disposing the
        // response releases the connection for reuse.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync();
        // Chunks of up to 81920 bytes are only counted, never kept.
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0) total += read;
        return total;
    }
}
