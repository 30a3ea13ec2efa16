/*
 * Lists installed programs from the Uninstall registry keys, checks two browsers against public
 * version feeds, and runs a program's own uninstall command. GetInstalledSoftwareAsync reads the
 * 64-bit and 32-bit machine views and then the per-user hive into one list. It keeps the first
 * record for each display name, tags each record with a keyword category and sorts by name.
 * CheckUpdatesAsync compares that list with the versions that FetchLatestVersionsAsync fetches in
 * parallel, using IsNewer. UninstallAsync rescans the registry to find the named entry and its
 * command, so it acts only on a name the current scan returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SelneRia.Services
{
    public class SoftwareManagerService : ISoftwareManagerService
    {
        /// <summary>
        /// One client is shared by all instances; the 12-second timeout bounds each version
        /// request, and a timeout surfaces as an exception caught in FetchLatestVersionsAsync.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(12)
        };

        /// <summary>
        /// 扫描已安装软件：三处 Uninstall 注册表键位（HKLM 64 / HKLM 32 / HKCU），
        /// 按名称去重，按标题关键词自动分类。
        /// </summary>
        public Task<List<InstalledSoftware>> GetInstalledSoftwareAsync()
        {
            return Task.Run(() =>
            {
                var list = new List<InstalledSoftware>();
                ReadSoftwareFromRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, list);
                ReadSoftwareFromRegistry(RegistryHive.LocalMachine, RegistryView.Registry32, list);
                // Read order matters for deduplication: a name found under both machine views
                // keeps the 64-bit record, and a per-user record survives only when no machine
                // entry has exactly the same name.
                ReadSoftwareFromRegistry(RegistryHive.CurrentUser, RegistryView.Default, list);

                // 按名称去重（保留最先读到的一条）+ 分类 + 排序
                return list
                    .GroupBy(s => s.Name)
                    .Select(g => g.First())
                    .Select(s => { s.Category = Categorize(s.Name); return s; })
                    .OrderBy(s => s.Name)
                    .ToList();
            });
        }

        /// <summary>
        /// 检查更新：与官方版本元数据比对，
        /// 只对「微软 Edge」与「Firefox」做主动检测。
        /// 数据源：Edge = edgeupdates.microsoft.com/api/products（官方接口）；
        ///         Firefox = product-details API（官方）。网络失败时优雅降级为无更新。
        /// </summary>
        public async Task<SoftwareUpdateInfo> CheckUpdatesAsync()
        {
            // Starts empty, so any failure below returns no updates instead of throwing.
            var result = new SoftwareUpdateInfo();
            try
            {
                var installed = await GetInstalledSoftwareAsync();
                // The two awaits run in turn: the registry scan finishes before the web requests
                // start.
                var latest = await FetchLatestVersionsAsync();

                // ---- Edge：仅"主浏览器"本体（排除 WebView2 运行时/更新/ADMX 等合成条目）
                var edge = installed.FirstOrDefault(s =>
                    s.Name.Contains("Microsoft Edge", StringComparison.OrdinalIgnoreCase)
                    && !s.Name.Contains("WebView2", StringComparison.OrdinalIgnoreCase)
                    && !s.Name.Contains("Update", StringComparison.OrdinalIgnoreCase)
                    && !s.Name.Contains("ADMX", StringComparison.OrdinalIgnoreCase));
                // Example: an installed '120.0.2210.91' against the feed's '121.0.2277.83' is
                // newer and adds an entry; a blank or unparsable version on either side adds
                // nothing.
                if (edge != null && !string.IsNullOrEmpty(latest.Edge)
                    && IsNewer(latest.Edge, edge.Version))
                {
                    result.Updates.Add(new SoftwareUpdate
                    {
                        Name = "Microsoft Edge",
                        CurrentVersion = edge.Version,
                        NewVersion = latest.Edge,
                        DownloadUrl = "https://www.microsoft.com/edge"
                    });
                }

                // ---- Firefox（排除 ESR/开发版/每日构建，只取稳定版本体）
                var fx = installed.FirstOrDefault(s =>
                    s.Name.StartsWith("Mozilla Firefox", StringComparison.OrdinalIgnoreCase)
                    && !s.Name.Contains("ESR", StringComparison.OrdinalIgnoreCase)
                    && !s.Name.Contains("Developer", StringComparison.OrdinalIgnoreCase)
                    && !s.Name.Contains("Nightly", StringComparison.OrdinalIgnoreCase)
                    && !s.Name.Contains("Beta", StringComparison.OrdinalIgnoreCase));
                // The first match in the name-sorted list is used, so with several qualifying
                // installs only one is checked.
                if (fx != null && !string.IsNullOrEmpty(latest.Firefox)
                    && IsNewer(latest.Firefox, fx.Version))
                {
                    // Unlike the Edge entry, this one keeps the installed display name.
                    result.Updates.Add(new SoftwareUpdate
                    {
                        Name = fx.Name,
                        CurrentVersion = fx.Version,
                        NewVersion = latest.Firefox,
                        DownloadUrl = "https://www.mozilla.org/firefox/"
                    });
                }
            }
            catch
            {
                // 网络不可达 / 接口异常 → 优雅降级，返回空更新列表（不中断 UI）
            }
            return result;
        }

        /// <summary>从官方发布接口获取最新版本号（Edge: 微软 EdgeUpdates API；Firefox: 官方 product-details API）。</summary>
        private async Task<(string Edge, string Firefox)> FetchLatestVersionsAsync()
        {
            // 两个请求并行发出（独立、各自容错）
            var edgeTask = Task.Run(async () =>
            {
                try
                {
                    // A response of an unexpected shape makes ParseEdgeLatestVersion return null
                    // or throw, and either way this task yields null.
                    var json = await _http.GetStringAsync("https://edgeupdates.microsoft.com/api/products?view=enterprise");
                    return ParseEdgeLatestVersion(json);
                }
                catch { return null; }
            });
            var fxTask = Task.Run(async () =>
            {
                try
                {
                    var json = await _http.GetStringAsync("https://product-details.mozilla.org/1.0/firefox_versions.json");
                    using var doc = JsonDocument.Parse(json);
                    // GetProperty throws when the field is missing, and the catch turns that into
                    // null.
                    return doc.RootElement.GetProperty("LATEST_FIREFOX_VERSION").GetString();
                }
                catch { return null; }
            });
            await Task.WhenAll(edgeTask, fxTask);
            // Both tasks have already completed here, so these awaits only unwrap their results.
            return (await edgeTask, await fxTask);
        }

        /// <summary>从 EdgeUpdates API 响应中提取 Stable/Windows/x64 的最新版本。</summary>
        private static string ParseEdgeLatestVersion(string json)
        {
            // Accepts either a top-level array or an object with a Products array; any other shape
            // gives null.
            using var doc = JsonDocument.Parse(json);
            IEnumerable<JsonElement> products;
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
                products = doc.RootElement.EnumerateArray();
            else if (doc.RootElement.TryGetProperty("Products", out var prodArr) && prodArr.ValueKind == JsonValueKind.Array)
                products = prodArr.EnumerateArray();
            else
                return null;

            foreach (var p in products)
            {
                // ValueEquals compares the text exactly, so only a product named 'Stable' in that
                // exact case matches.
                if (!(p.TryGetProperty("Product", out var prodName) && prodName.ValueEquals("Stable")))
                    continue;
                if (!(p.TryGetProperty("Releases", out var releases) && releases.ValueKind == JsonValueKind.Array))
                    continue;
                foreach (var r in releases.EnumerateArray())
                {
                    string platform = r.TryGetProperty("Platform", out var pl) ? pl.GetString() : null;
                    string arch = r.TryGetProperty("Architecture", out var ar) ? ar.GetString() : null;
                    // Returns the first Windows x64 release in the feed's order; releases are not
                    // compared with each other.
                    if (platform == "Windows" && arch == "x64"
                        && r.TryGetProperty("ProductVersion", out var pv))
                        return pv.GetString();
                }
            }
            return null;
        }

        /// <summary>latest > current（按数值版本比较；两者都能解析为 .NET Version 时才判断可升级）。</summary>
        private static bool IsNewer(string latest, string current)
        {
            // Version.TryParse needs two to four numeric parts, so '15.0' parses but '15' or
            // '15.0a' does not, and then the result is false.
            return Version.TryParse(latest.Trim(), out var l)
                   && Version.TryParse(current.Trim(), out var c)
                   && l > c;
        }

        /// <summary>
        /// 调用软件自带的卸载程序（优先 QuietUninstallString，其次 UninstallString），以 runas 提权运行；
        /// 当前用户（HKCU）下的条目不提权，按用户自身权限运行。找不到条目或无卸载命令时直接跳过。
        /// </summary>
        public Task UninstallAsync(string softwareName)
        {
            return Task.Run(() =>
            {
                // Blocks this pool thread on a full registry rescan and matches the exact display
                // name; since duplicates were removed by name, at most one entry matches.
                var software = GetInstalledSoftwareAsync().Result
                               .FirstOrDefault(s => s.Name == softwareName);

                if (software == null || string.IsNullOrEmpty(software.UninstallString))
                    return; // 无卸载命令 → 静默无操作

                string cmd = !string.IsNullOrEmpty(software.QuietUninstallString)
                    ? software.QuietUninstallString
                    : software.UninstallString;

                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c {cmd}",
                    UseShellExecute = true,   // runas 需要 UseShellExecute=true
                    // A per-user entry may have been written by any unprivileged program, so its
                    // command never gets administrator rights.
                    Verb = software.IsPerUser ? "" : "runas"
                };
                // Waits for the uninstall command to end, so a refreshed list no longer shows the
                // program; a declined elevation prompt throws.
                using var process = Process.Start(psi);
                // Process.Start can return null when no new process is started, and then nothing
                // is waited on.
                process?.WaitForExit();
            });
        }

        // 标题关键词 → 相对粗分类（关键词按序命中，最前覆盖，确保同一条不会被两个关键词重复归类）
        private static string Categorize(string name)
        {
            // Null or empty names go to the fallback category.
            if (string.IsNullOrEmpty(name)) return "其他";
            // Matching is ordinal on the lowered name, so every keyword is written in lower case;
            // lowering leaves the Chinese keywords unchanged.
            var n = name.ToLowerInvariant();

            // Example: 'Microsoft Edge WebView2 Runtime' contains 'edge' and is put here, before
            // the 'runtime' keyword is ever tried.
            if (new[] { "chrome", "edge", "firefox", "opera", "搜狗", "sogou", "qq浏览器", "internet explorer", "360浏览器", "360极速" }
                .Any(b => n.Contains(b, StringComparison.Ordinal))) return "浏览器";
            if (new[] { "office", "wps", "libreoffice", "acrobat", " pdf", "word", "excel", "powerpoint", "outlook" }
                .Any(o => n.Contains(o, StringComparison.Ordinal))) return "办公";
            // Matching is by substring, so a name such as 'Digital Photo' contains 'git' and is
            // also put here.
            if (new[] { "visual studio", "vs code", "vscode", "jdk", "java", ".net", "python", "node.js", "nodejs", "git", "docker", "intellij", "eclipse", "android studio", "sql", "pycharm" }
                .Any(d => n.Contains(d, StringComparison.Ordinal))) return "开发工具";
            // A name with 'qq浏览器' has already been taken as a browser above, so 'qq' here catches
            // the other QQ-branded names.
            if (new[] { "微信", "wechat", "qq", "钉钉", "dingtalk", "腾讯会议", "zoom", "迅雷", "爱奇艺", "优酷", "腾讯视频", "网易云", "酷狗", "qq音乐", "抖音", "哔哩哔哩", "bilibili" }
                .Any(m => n.Contains(m, StringComparison.Ordinal))) return "通讯媒体";
            if (new[] { "360", "电脑管家", "火绒", "卡巴斯基", "kaspersky", "defender", "杀毒", "安全卫士" }
                .Any(s => n.Contains(s, StringComparison.Ordinal))) return "安全防护";
            // Because this check comes after all the others, broad words such as 'update' or
            // 'runtime' decide only names no earlier group matched.
            if (new[] { "driver", "driverpack", "显卡", "intel", "amd", "nvidia", "realtek", "visual c", "directx", "framework", "runtime", "update", "winrar", "7-zip", "bandizip", "输入法" }
                .Any(s => n.Contains(s, StringComparison.Ordinal))) return "系统工具";
            return "其他";
        }

        // 一处 Uninstall 根键 → 读出名称/版本/发行者/安装时间/命令/体积
        private void ReadSoftwareFromRegistry(RegistryHive hive, RegistryView view,
                                              List<InstalledSoftware> list)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstallKey = baseKey.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstallKey == null) return;

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    try
                    {
                        using var appKey = uninstallKey.OpenSubKey(subKeyName);
                        if (appKey == null) continue;

                        var displayName = appKey.GetValue("DisplayName") as string;
                        // Entries without a DisplayName are not listed, so they can be neither
                        // checked for updates nor uninstalled through this class.
                        if (string.IsNullOrEmpty(displayName)) continue;

                        string uninstallStr = appKey.GetValue("UninstallString") as string;
                        string quiet = appKey.GetValue("QuietUninstallString") as string;

                        // EstimatedSize is multiplied by 1024, e.g. 2048 becomes 2,097,152; a
                        // missing value gives 0, and a non-numeric one throws, so that entry is
                        // skipped. IsPerUser makes UninstallAsync run the entry's command without
                        // elevation.
                        list.Add(new InstalledSoftware
                        {
                            Name = displayName,
                            Version = appKey.GetValue("DisplayVersion") as string ?? "",
                            Publisher = appKey.GetValue("Publisher") as string ?? "",
                            InstallDate = appKey.GetValue("InstallDate") as string ?? "",
                            UninstallString = uninstallStr ?? "",
                            QuietUninstallString = quiet ?? "",
                            EstimatedSize = Convert.ToInt64(appKey.GetValue("EstimatedSize") ?? 0) * 1024,
                            IconPath = appKey.GetValue("DisplayIcon") as string ?? "",
                            IsPerUser = hive == RegistryHive.CurrentUser
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
