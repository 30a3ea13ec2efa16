/*
 * Calls the authorization center over HTTP. PostAsync serializes the body once and signs that
 * exact JSON, together with a Unix-seconds timestamp and a fresh nonce, through ComputeSign. It
 * sends the key, timestamp, nonce and signature as headers and returns the parsed JSON object.
 * Failures surface as WelbenoCenterException carrying the HTTP status.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelneRia.Services
{
    /// <summary>
    /// 授权中心客户端:
    /// POST BaseUrl + {action},请求头 X-Welbeno-Sign = HMAC-SHA256(ServerKey, ServerKey + "." + 时间戳 + "." + 随机串 + "." + 请求体JSON)。
    /// </summary>
    public class WelbenoCenterService : IWelbenoCenterService
    {
        public const string ProductCode = "selneria";
        /// <summary>
        /// When the environment variable is set, it replaces the default base. It is read on every
        /// call, and the action is appended unchanged.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("SELNERIA_CENTER_URL") ?? "https://auth.example/center/?r=open/";
        // 授权中心配置的 API 服务端 key。
        private const string ServerKey = "YOUR_SERVER_KEY";

        private readonly HttpClient _http;

        public WelbenoCenterService()
        {
            // One client is created per service instance and reused for every call. A call running
            // past 30 seconds is cancelled by the client.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>签名调用,返回响应 JSON 根节点。</summary>
        public async Task<JsonObject> PostAsync(string action, object body)
        {
            // 必须序列化成 string 才参与签名(签名用原始体,勿二次序列化的包装对象)
            string bodyJson = JsonSerializer.Serialize(body);
            // The timestamp and nonce change on every call, so two identical bodies still get
            // different signatures.
            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string nonce = Guid.NewGuid().ToString("N");
            string sign = ComputeSign($"{ServerKey}.{ts}.{nonce}.{bodyJson}");

            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + action);
            req.Headers.TryAddWithoutValidation("X-Welbeno-Key", ServerKey);
            req.Headers.TryAddWithoutValidation("X-Welbeno-Timestamp", ts);
            req.Headers.TryAddWithoutValidation("X-Welbeno-Nonce", nonce);
            req.Headers.TryAddWithoutValidation("X-Welbeno-Sign", sign);
            req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            HttpResponseMessage resp = await _http.SendAsync(req);
            string text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string msg = $"HTTP {(int)resp.StatusCode}";
                // A body that is not JSON, or that lacks a string msg, keeps the status text, such
                // as "HTTP 502".
                try { msg = JsonNode.Parse(text)?.AsObject()?["msg"]?.GetValue<string>() ?? msg; } catch { }
                throw new WelbenoCenterException(msg, (int)resp.StatusCode);
            }

            // A success body that parses to an array, a plain value or null also throws, carrying
            // the success status code.
            return JsonNode.Parse(text) as JsonObject
                   ?? throw new WelbenoCenterException("授权服务返回了无效响应", (int)resp.StatusCode);
        }

        private static string ComputeSign(string raw)
        {
            byte[] key = Encoding.UTF8.GetBytes(ServerKey);
            byte[] data = Encoding.UTF8.GetBytes(raw);
            using var h = new HMACSHA256(key);
            // The 32-byte HMAC becomes 64 lowercase hex characters.
            return Convert.ToHexString(h.ComputeHash(data)).ToLowerInvariant();
        }
    }

    /// <summary>授权中心调用异常:携带 HTTP 状态码。</summary>
    public class WelbenoCenterException : Exception
    {
        public int StatusCode { get; }
        public WelbenoCenterException(string message, int statusCode) : base(message) => StatusCode = statusCode;
    }
}
