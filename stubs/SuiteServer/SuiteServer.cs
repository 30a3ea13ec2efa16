// Stand-in for the servers of SelneRia's maker that cannot be had here: the account/billing centre
// (/center/), the update feed (/update/) and the wallpaper catalog (/wallpaper/). Written from the
// app's own calls (WelbenoCenterService, UpdateService, WallpaperService), not from any real server.
// Users exist only when a test creates them in-process through CreateUser; no HTTP action makes one.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelneRia.Stubs;

/// <summary>
/// One HttpListener on a loopback port serving the three stand-ins. Each request is handled on the
/// thread pool, so concurrent requests (parallel downloads, polling) do not wait on each other.
/// </summary>
public class SuiteServer : IDisposable
{
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp"];

    private readonly string _releasesDir;
    private readonly string _wallpapersDir;
    private readonly Center _center;
    private HttpListener? _listener;

    public SuiteServer(string serverKey, string releasesDir, string wallpapersDir)
    {
        _center = new Center(serverKey);
        _releasesDir = Path.GetFullPath(releasesDir);
        _wallpapersDir = Path.GetFullPath(wallpapersDir);
    }

    /// <summary>"http://127.0.0.1:PORT/" once started; the three services live under it.</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>
    /// Port 0 picks a free loopback port: a TcpListener bound to 127.0.0.1:0 learns one and releases
    /// it, then HttpListener takes it.
    /// </summary>
    public void Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener = new HttpListener();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = AcceptLoopAsync(_listener);
    }

    /// <summary>Test-only: a signed-in user with a balance and quotas; returns its token.</summary>
    public string CreateUser(string username, string nickname, int balance,
        params (string Resource, long Free, long Used, int CoinPrice, bool Enabled)[] quotas)
        => _center.CreateUser(username, nickname, balance, quotas);

    public void Dispose() => _listener?.Close();

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/center/")
                await HandleCenterAsync(ctx);
            else if (path.StartsWith("/update/"))
                await HandleUpdateAsync(ctx, path["/update/".Length..]);
            else if (path.StartsWith("/wallpaper/"))
                await HandleWallpaperAsync(ctx, path["/wallpaper/".Length..]);
            else
                await WriteJsonAsync(ctx, 404, new { msg = "未知地址" });
        }
        catch (Exception ex)
        {
            try { await WriteJsonAsync(ctx, 500, new { msg = ex.Message }); } catch { }
        }
    }

    // ---------- 授权中心 ----------

    /// <summary>
    /// The action is the "r" query value with its "open/" prefix removed; every action must carry
    /// the client's HMAC signature of the raw body.
    /// </summary>
    private async Task HandleCenterAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string body;
        using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        if (!_center.SignatureValid(
                req.Headers["X-Welbeno-Timestamp"], req.Headers["X-Welbeno-Nonce"], body, req.Headers["X-Welbeno-Sign"]))
        {
            await WriteJsonAsync(ctx, 401, new { msg = "签名无效" });
            return;
        }

        var action = req.QueryString["r"] ?? "";
        if (action.StartsWith("open/")) action = action["open/".Length..];
        var result = _center.Handle(action, body);
        if (result == null)
            await WriteJsonAsync(ctx, 404, new { msg = $"未知接口: {action}" });
        else
            await WriteJsonAsync(ctx, 200, result);
    }

    // ---------- 更新源 ----------

    private async Task HandleUpdateAsync(HttpListenerContext ctx, string rest)
    {
        if (rest == "latest")
        {
            var newest = Directory.Exists(_releasesDir)
                ? Directory.GetFiles(_releasesDir)
                    .Select(f => (File: Path.GetFileName(f), Version: VersionOf(f)))
                    .Where(r => r.Version != null)
                    .OrderByDescending(r => r.Version)
                    .FirstOrDefault()
                : default;
            if (newest.Version == null)
            {
                await WriteJsonAsync(ctx, 404, new { msg = "暂无发布版本" });
                return;
            }
            var version = newest.Version.ToString();
            await WriteJsonAsync(ctx, 200, new
            {
                version,
                release_notes = "",
                download_url = BaseUrl + "update/files/" + Uri.EscapeDataString(newest.File),
                file_name = newest.File,
            });
            return;
        }

        if (rest.StartsWith("files/") && ChildPath(_releasesDir, Uri.UnescapeDataString(rest["files/".Length..])) is { } file
            && File.Exists(file))
        {
            await WriteFileAsync(ctx, file);
            return;
        }
        await WriteJsonAsync(ctx, 404, new { msg = "文件不存在" });
    }

    /// <summary>"SelneRia-1.2.0.zip" → 1.2.0: the last dotted number in the name without its extension.</summary>
    private static Version? VersionOf(string file)
    {
        var m = Regex.Matches(Path.GetFileNameWithoutExtension(file), @"\d+(\.\d+){1,3}");
        return m.Count > 0 && Version.TryParse(m[^1].Value, out var v) ? v : null;
    }

    // ---------- 壁纸库 ----------

    private async Task HandleWallpaperAsync(HttpListenerContext ctx, string rest)
    {
        if (rest == "categories")
        {
            var cats = Directory.Exists(_wallpapersDir)
                ? Directory.GetDirectories(_wallpapersDir).Order()
                    .Select(d => new { name = Path.GetFileName(d) })
                    .ToList()
                : [];
            await WriteJsonAsync(ctx, 200, cats);
            return;
        }

        if (rest == "list")
        {
            var category = ctx.Request.QueryString["category"] ?? "";
            if (ChildPath(_wallpapersDir, category) is not { } dir || !Directory.Exists(dir))
            {
                await WriteJsonAsync(ctx, 404, new { msg = "分类不存在" });
                return;
            }
            var list = Images(dir).Select(f => new
            {
                name = Path.GetFileNameWithoutExtension(f),
                category,
                url = BaseUrl + "wallpaper/files/" + Uri.EscapeDataString(category) + "/" + Uri.EscapeDataString(Path.GetFileName(f)),
            }).ToList();
            await WriteJsonAsync(ctx, 200, list);
            return;
        }

        var parts = rest.Split('/');
        if (parts.Length == 3 && parts[0] == "files"
            && ChildPath(_wallpapersDir, Uri.UnescapeDataString(parts[1])) is { } catDir
            && ChildPath(catDir, Uri.UnescapeDataString(parts[2])) is { } image
            && File.Exists(image) && IsImage(image))
        {
            await WriteFileAsync(ctx, image);
            return;
        }
        await WriteJsonAsync(ctx, 404, new { msg = "文件不存在" });
    }

    private static IEnumerable<string> Images(string dir) => Directory.GetFiles(dir).Where(IsImage).Order();

    private static bool IsImage(string f) => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant());

    // ---------- 公用 ----------

    /// <summary>
    /// root\name when name is a single plain entry name, else null: no separators and no "." or "..",
    /// so a request can never reach outside the folder it names.
    /// </summary>
    private static string? ChildPath(string root, string name)
    {
        if (name is "" or "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 || Path.GetFileName(name) != name) return null;
        return Path.Combine(root, name);
    }

    private static async Task WriteJsonAsync(HttpListenerContext ctx, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private static async Task WriteFileAsync(HttpListenerContext ctx, string file)
    {
        await using var fs = File.OpenRead(file);
        ctx.Response.ContentLength64 = fs.Length;
        await fs.CopyToAsync(ctx.Response.OutputStream);
        ctx.Response.Close();
    }
}
