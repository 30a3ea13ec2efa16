using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace SelneRia.Services;

/// <summary>占用某本地端口的一个进程。</summary>
public class PortOwner
{
    public int Pid { get; set; }
    public string ProcessName { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public string State { get; set; } = "";
}

/// <summary>一类可清理的隐私痕迹；Name 同时是传给 CleanPrivacyAsync 的类别名。</summary>
public class PrivacyItem
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsSelected { get; set; } = true;
}

/// <summary>网络安全工具：局域网文件夹共享、端口占用查询、公共 DNS 设置、隐私痕迹清理。</summary>
public class NetSecService
{
    /// <summary>
    /// Presets read by splitting on ' ', '/', '(' and ')': the first two pieces are the primary and
    /// secondary address, so a provider with one address repeats it (SetDnsAsync then sets it once).
    /// </summary>
    public static readonly string[] PublicDns =
    [
        "223.5.5.5 / 223.6.6.6 (阿里 DNS)",
        "119.29.29.29 / 182.254.116.116 (腾讯 DNSPod)",
        "114.114.114.114 / 114.114.115.115 (114 DNS)",
        "180.76.76.76 / 180.76.76.76 (百度 DNS)",
        "8.8.8.8 / 8.8.4.4 (Google DNS)",
        "1.1.1.1 / 1.0.0.1 (Cloudflare DNS)"
    ];

    private const string RecentFiles = "最近使用的文件";
    private const string JumpLists = "跳转列表";
    private const string RunHistory = "运行对话框历史";
    private const string TypedPaths = "地址栏输入历史";
    private const string DnsCache = "DNS 缓存";

    private const string ExplorerKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer";

    private static string RecentDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent");

    private TcpListener? _listener;

    /// <summary>Empty while nothing is shared.</summary>
    public string ShareUrl { get; private set; } = "";

    // ===== 局域网共享 =====

    /// <summary>
    /// Serves dir over HTTP on the first free port of 8800–8899, on every interface. A running
    /// share is stopped first, even when the new one then fails to start.
    /// </summary>
    public bool StartShare(string dir)
    {
        StopShare();
        if (!Directory.Exists(dir)) return false;
        var root = Path.GetFullPath(dir);
        for (int port = 8800; port < 8900; port++)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            try { listener.Start(); }
            catch (SocketException) { continue; }
            _listener = listener;
            ShareUrl = $"http://{LanAddress()}:{port}/";
            _ = AcceptLoopAsync(listener, root);
            return true;
        }
        return false;
    }

    public void StopShare()
    {
        _listener?.Stop();
        _listener = null;
        ShareUrl = "";
    }

    /// <summary>First IPv4 address of an Up, non-loopback adapter; 127.0.0.1 when there is none.</summary>
    private static string LanAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";

    /// <summary>Ends when the listener is stopped (Accept then throws).</summary>
    private static async Task AcceptLoopAsync(TcpListener listener, string root)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(client, root));
        }
    }

    /// <summary>
    /// One request per connection. GET of a folder lists it as HTML, GET of a file streams it; a
    /// decoded path that leaves root, or does not exist, gets 404. Errors just close the connection.
    /// </summary>
    private static async Task HandleAsync(TcpClient client, string root)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
                var requestLine = await reader.ReadLineAsync();
                if (requestLine == null) return;
                // The request headers are read and ignored.
                string? header;
                while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync())) { }

                var parts = requestLine.Split(' ');
                if (parts.Length < 2 || parts[0] != "GET")
                {
                    await WriteHeadAsync(stream, "405 Method Not Allowed", "text/plain", 0);
                    return;
                }
                var target = parts[1];
                int q = target.IndexOf('?');
                if (q >= 0) target = target[..q];
                var relative = Uri.UnescapeDataString(target).TrimStart('/');
                var full = Path.GetFullPath(Path.Combine(root, relative));
                var inside = Path.GetRelativePath(root, full);
                bool outside = inside == ".." || inside.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(inside);

                if (!outside && Directory.Exists(full))
                {
                    var body = Encoding.UTF8.GetBytes(ListingHtml(root, full));
                    await WriteHeadAsync(stream, "200 OK", "text/html; charset=utf-8", body.Length);
                    await stream.WriteAsync(body);
                }
                else if (!outside && File.Exists(full))
                {
                    await using var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    await WriteHeadAsync(stream, "200 OK", "application/octet-stream", file.Length);
                    await file.CopyToAsync(stream);
                }
                else
                {
                    var body = Encoding.UTF8.GetBytes("404 Not Found");
                    await WriteHeadAsync(stream, "404 Not Found", "text/plain; charset=utf-8", body.Length);
                    await stream.WriteAsync(body);
                }
            }
            catch (Exception) { }
        }
    }

    private static Task WriteHeadAsync(Stream stream, string status, string contentType, long length)
    {
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {length}\r\nConnection: close\r\n\r\n";
        return stream.WriteAsync(Encoding.ASCII.GetBytes(head)).AsTask();
    }

    /// <summary>Links are absolute paths from the share root, so they work with or without a trailing slash.</summary>
    private static string ListingHtml(string root, string dir)
    {
        var rel = Path.GetRelativePath(root, dir);
        var title = WebUtility.HtmlEncode(rel == "." ? "/" : "/" + rel.Replace(Path.DirectorySeparatorChar, '/'));
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(title)
          .Append("</title></head><body><h3>").Append(title).Append("</h3><ul>");
        if (rel != ".")
            sb.Append("<li><a href=\"").Append(Href(root, Path.GetDirectoryName(dir)!)).Append("\">..</a></li>");
        foreach (var d in Directory.GetDirectories(dir).OrderBy(p => p))
            sb.Append("<li><a href=\"").Append(Href(root, d)).Append("/\">")
              .Append(WebUtility.HtmlEncode(Path.GetFileName(d))).Append("/</a></li>");
        foreach (var f in Directory.GetFiles(dir).OrderBy(p => p))
            sb.Append("<li><a href=\"").Append(Href(root, f)).Append("\">")
              .Append(WebUtility.HtmlEncode(Path.GetFileName(f))).Append("</a> (")
              .Append((new FileInfo(f).Length / 1024d).ToString("0.#")).Append(" KB)</li>");
        sb.Append("</ul></body></html>");
        return sb.ToString();
    }

    /// <summary>URL path of a file or folder under root, each segment percent-encoded; "/" for root itself.</summary>
    private static string Href(string root, string path)
    {
        var rel = Path.GetRelativePath(root, path);
        if (rel == ".") return "/";
        return "/" + string.Join("/", rel.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
    }

    // ===== 端口占用 =====

    /// <summary>
    /// Parses `netstat -ano`: TCP lines are "proto local remote state pid", UDP lines have no
    /// state. One entry per PID and protocol; empty when netstat cannot run.
    /// </summary>
    public Task<List<PortOwner>> FindPortOwnerAsync(int port) => Task.Run(() =>
    {
        var owners = new List<PortOwner>();
        var (_, output) = RunTool("netstat", "-ano");
        foreach (var line in output.Split('\n'))
        {
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 4 || (t[0] != "TCP" && t[0] != "UDP")) continue;
            if (!t[1].EndsWith(":" + port) || !int.TryParse(t[^1], out int pid)) continue;
            if (owners.Any(o => o.Pid == pid && o.Protocol == t[0])) continue;
            string name = "未知";
            try { using var p = Process.GetProcessById(pid); name = p.ProcessName; } catch { }
            owners.Add(new PortOwner
            {
                Pid = pid, ProcessName = name, Protocol = t[0], LocalAddress = t[1],
                State = t.Length >= 5 ? t[3] : ""
            });
        }
        return owners;
    });

    public bool KillProcess(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill();
            return true;
        }
        catch { return false; }
    }

    // ===== DNS =====

    /// <summary>
    /// Sets the DNS of every Up, non-loopback adapter with an IPv4 gateway (the ones carrying
    /// traffic), then flushes the DNS cache. Stops at the first netsh failure.
    /// </summary>
    public Task<string> SetDnsAsync(string primary, string secondary) => Task.Run(() =>
    {
        var names = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .Select(n => n.Name)
            .ToList();
        if (names.Count == 0) return "设置失败：未找到已连接的网卡";
        foreach (var name in names)
        {
            var (ok, output) = RunTool("netsh", $"interface ip set dns name=\"{name}\" static {primary}");
            if (ok && secondary != primary)
                (ok, output) = RunTool("netsh", $"interface ip add dns name=\"{name}\" {secondary} index=2");
            if (!ok) return $"设置失败（需要管理员权限）：{output}";
        }
        RunTool("ipconfig", "/flushdns");
        var dns = secondary != primary ? $"{primary} / {secondary}" : primary;
        return $"已为 {names.Count} 个网卡设置 DNS：{dns}";
    });

    // ===== 隐私 =====

    public IEnumerable<PrivacyItem> PrivacyTargets() =>
    [
        new PrivacyItem { Name = RecentFiles, Description = "资源管理器“最近使用”里的文件记录（快捷方式）" },
        new PrivacyItem { Name = JumpLists, Description = "任务栏和开始菜单中各程序的跳转列表记录" },
        new PrivacyItem { Name = RunHistory, Description = "Win+R 运行对话框中输入过的命令" },
        new PrivacyItem { Name = TypedPaths, Description = "资源管理器地址栏中输入过的路径" },
        new PrivacyItem { Name = DnsCache, Description = "系统缓存的域名解析记录" }
    ];

    /// <summary>
    /// Count is files or registry values removed, plus one for each command that ran; locked files
    /// are skipped and a failing item (for example the registry where there is none) is passed over.
    /// </summary>
    public Task<(int count, long freed)> CleanPrivacyAsync(List<string> names, IProgress<string> progress) => Task.Run(() =>
    {
        int count = 0;
        long freed = 0;
        foreach (var name in names)
        {
            progress.Report($"正在清理 {name}...");
            try
            {
                switch (name)
                {
                    case RecentFiles:
                        DeleteFiles(RecentDir, ref count, ref freed);
                        break;
                    case JumpLists:
                        DeleteFiles(Path.Combine(RecentDir, "AutomaticDestinations"), ref count, ref freed);
                        DeleteFiles(Path.Combine(RecentDir, "CustomDestinations"), ref count, ref freed);
                        break;
                    case RunHistory:
                        count += DeleteValues(ExplorerKey + @"\RunMRU");
                        break;
                    case TypedPaths:
                        count += DeleteValues(ExplorerKey + @"\TypedPaths");
                        break;
                    case DnsCache:
                        if (RunTool("ipconfig", "/flushdns").ok) count++;
                        break;
                }
            }
            catch (Exception) { }
        }
        return (count, freed);
    });

    /// <summary>Top-level files only: Recent's subfolders are the jump lists, a separate item.</summary>
    private static void DeleteFiles(string dir, ref int count, ref long freed)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir))
        {
            try
            {
                long size = new FileInfo(f).Length;
                File.Delete(f);
                count++;
                freed += size;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static int DeleteValues(string subKey)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKey, writable: true);
        if (key == null) return 0;
        var values = key.GetValueNames();
        foreach (var v in values) key.DeleteValue(v, throwOnMissingValue: false);
        return values.Length;
    }

    /// <summary>
    /// Runs a console tool and returns whether it exited with 0 and its stdout and stderr. Output
    /// is decoded with the OEM code page the tools write in (GBK on Chinese Windows).
    /// </summary>
    private static (bool ok, string output) RunTool(string exe, string args)
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = encoding, StandardErrorEncoding = encoding
            };
            using var p = Process.Start(psi)!;
            // stderr is read in the background so neither pipe can fill up and block the tool.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode == 0, (output.Trim() + " " + err.Result.Trim()).Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
