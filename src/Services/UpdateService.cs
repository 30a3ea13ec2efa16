using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace SelneRia.Services;

/// <summary>更新检查：读取更新源的最新版本信息，并下载更新包。</summary>
public class UpdateService : IUpdateService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Read at each use so the feed can be switched (to the stand-in server, for example) without
    /// rebuilding; the address ends with "/" and the feed's paths are appended to it.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("SELNERIA_UPDATE_URL") ?? "https://www.suite.example/selneria/update/";

    /// <summary>The app assembly's version in three parts, as the settings page shows it.</summary>
    public string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// GET {base}latest → { version, release_notes, download_url, file_name }. A 404 (no release
    /// published) or a version that does not parse or is not newer than the current one gives null.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        using var resp = await _http.GetAsync(BaseUrl + "latest");
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();

        var o = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsObject();
        var version = o?["version"]?.GetValue<string>() ?? "";
        if (!Version.TryParse(version, out var latest) || !Version.TryParse(CurrentVersion, out var current) || latest <= current)
            return null;

        return new UpdateInfo
        {
            Version = version,
            ReleaseNotes = o?["release_notes"]?.GetValue<string>() ?? "",
            DownloadUrl = o?["download_url"]?.GetValue<string>() ?? "",
            FileName = o?["file_name"]?.GetValue<string>() ?? "",
        };
    }

    /// <summary>
    /// Saves the package as saveDir\FileName; an existing file of that name is overwritten.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo info, string saveDir)
    {
        Directory.CreateDirectory(saveDir);
        var path = Path.GetFullPath(Path.Combine(saveDir, info.FileName));

        using var resp = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        await using (var fs = File.Create(path))
            await resp.Content.CopyToAsync(fs);
        return path;
    }
}
