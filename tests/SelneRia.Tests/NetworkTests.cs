/*
 * Runs NetworkToolService and NetSecService against local targets only: loopback ping and trace, a
 * TcpListener on a system-chosen port, a localhost DNS lookup, a StandIn server for the speed
 * test, and a file share reached on 127.0.0.1. Failures are checked through returned values such
 * as an Error text, a status prefix, a 0.0 trace entry and a 404. The one exception checked is the
 * HttpRequestException HttpClient throws once the share is stopped. Privacy cleaning runs under
 * the HOME that TestEnvironment sets, so the Recent folder it empties lies in the temp root.
 */
using System.Net;
using System.Net.Sockets;
using SelneRia.Services;
using Xunit;

namespace SelneRia.Tests;

/// <summary>Network tool and network security (LAN share on loopback, privacy traces).</summary>
public class NetworkTests
{
    [Fact]
    public async Task PingAndTrace_Loopback_ReplyEveryTime_UnknownHostGivesError()
    {
        var service = new NetworkToolService();
        // Both loopback echoes must come back, so Received is 2 and the loss is 0.
        var r = await service.PingAsync("127.0.0.1", 2);
        Assert.Equal("", r.Error);
        Assert.Equal(2, r.Received);
        Assert.Equal(0, r.LostPercent);
        Assert.True(r.MinMs > 0 && r.MaxMs >= r.MinMs);

        // One time comes back for each requested ping, 3 here, and each time must be positive.
        var trace = await service.PingTraceAsync("127.0.0.1", 3);
        Assert.Equal(3, trace.Count);
        Assert.All(trace, ms => Assert.True(ms > 0));

        // The .invalid top-level domain is reserved and never resolves, so the lookup fails and
        // Error is set.
        var bad = await service.PingAsync("no-such-host.invalid", 1);
        Assert.NotEqual("", bad.Error);
        // An unresolvable host gives a one-entry list holding 0.0 instead of throwing.
        Assert.Equal(new[] { 0.0 }, await service.PingTraceAsync("no-such-host.invalid", 1));
    }

    [Fact]
    public async Task SpeedTest_DownloadsOncePerThread_FailureTextOnBadUrl()
    {
        using var stand = new StandIn();
        // A 512 KiB package. Four threads each download it whole, so 4 × 0.5 = 2.0 MB, checked to
        // three decimal places.
        File.WriteAllBytes(Path.Combine(stand.Releases, "SelneRia-9.0.0.zip"), new byte[512 * 1024]);
        var service = new NetworkToolService();

        var r = await service.SpeedTestMultiAsync(stand.Server.BaseUrl + "update/files/SelneRia-9.0.0.zip", 4);
        Assert.Equal("完成", r.Status);
        Assert.Equal(4, r.Threads);
        Assert.Equal(2.0, r.DownloadedMB, 3);
        Assert.True(r.SpeedMbps > 0);

        // A file the server does not have makes Status start with the failure text.
        var bad = await service.SpeedTestMultiAsync(stand.Server.BaseUrl + "update/files/missing.zip", 2);
        Assert.StartsWith("测速失败", bad.Status);
    }

    [Fact]
    public async Task PortsAndDns_ShowOwnListener_AndResolveLocalhost()
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var service = new NetworkToolService();
            Assert.Contains(await service.GetPortsAsync(), p => p.Protocol == "TCP" && p.LocalPort == port && p.State == "Listen");
            // localhost must resolve to an answer that includes the IPv4 loopback address.
            Assert.Contains("127.0.0.1", await service.DnsQueryAsync("localhost"));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task LanShare_ServesFolderFiles_RefusesPathsOutside_StopsOnRequest()
    {
        var dir = TestEnvironment.NewDir("share");
        File.WriteAllText(Path.Combine(dir, "报告.txt"), "shared text");
        // outside.txt sits one level above the shared folder, as the target for the traversal
        // request below.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(dir)!, "outside.txt"), "private");
        var service = new NetSecService();
        // Sharing a folder that does not exist returns false and starts nothing.
        Assert.False(service.StartShare(Path.Combine(dir, "missing")));

        Assert.True(service.StartShare(dir));
        // The share listens on every interface; the test reaches it on loopback only.
        var local = $"http://127.0.0.1:{new Uri(service.ShareUrl).Port}/";
        using var http = new HttpClient();
        try
        {
            Assert.Contains("报告.txt", await http.GetStringAsync(local));
            // The non-ASCII file name must be percent-escaped in the URL and still be served.
            Assert.Equal("shared text", await http.GetStringAsync(local + Uri.EscapeDataString("报告.txt")));
            // %2F is an encoded slash, so this asks for the parent folder's file. The share must
            // answer 404 instead of serving it.
            var escape = await http.GetAsync(local + "..%2Foutside.txt");
            Assert.Equal(HttpStatusCode.NotFound, escape.StatusCode);
        }
        finally { service.StopShare(); }
        // After StopShare the URL is cleared and the port refuses connections, which HttpClient
        // throws as HttpRequestException.
        Assert.Equal("", service.ShareUrl);
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(local));
    }

    [Fact]
    public async Task Privacy_CleansTheNamedTracesOnly_CountingFilesAndBytes()
    {
        var recent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent");
        // Two .lnk files of 100 and 50 bytes sit directly in Recent, and one 10-byte file sits in
        // its subfolder.
        var jump = Directory.CreateDirectory(Path.Combine(recent, "AutomaticDestinations")).FullName;
        File.WriteAllBytes(Path.Combine(recent, "a.lnk"), new byte[100]);
        File.WriteAllBytes(Path.Combine(recent, "b.lnk"), new byte[50]);
        File.WriteAllBytes(Path.Combine(jump, "x.automaticDestinations-ms"), new byte[10]);
        var service = new NetSecService();
        Assert.Contains(service.PrivacyTargets(), p => p.Name == "最近使用的文件");

        // Only the one target named in the list is cleaned.
        var (count, freed) = await service.CleanPrivacyAsync(new List<string> { "最近使用的文件" }, new Progress<string>());

        // Only the two top-level files are counted, 100 + 50 = 150 bytes. The file in
        // AutomaticDestinations is left in place.
        Assert.Equal((2, 150L), (count, freed));
        Assert.Empty(Directory.GetFiles(recent));
        Assert.True(File.Exists(Path.Combine(jump, "x.automaticDestinations-ms")));
    }
}
