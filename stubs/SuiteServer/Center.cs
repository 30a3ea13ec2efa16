// Stand-in for the maker's account/billing centre (葫芦中心), which cannot be had here. Written from
// the app's calls (WelbenoCenterService signs, WelbenoAccountService posts the actions), not from any
// real server. Nobody exists by default and nobody can sign in through auth/poll, so every charged
// job stops at the login request; only tests create users, by calling SuiteServer.CreateUser in-process.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SelneRia.Stubs;

/// <summary>In-memory users, balances and quotas; one lock guards them all.</summary>
internal class Center(string serverKey)
{
    private class Quota
    {
        public string Resource = "";
        public long Free, Used;
        public int CoinPrice;
        public bool Enabled;
    }

    private class User
    {
        public int Id;
        public string Token = "", Username = "", Nickname = "";
        public int Balance;
        public List<Quota> Quotas = [];
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, User> _byToken = [];
    private readonly Dictionary<int, User> _byId = [];
    private int _nextId = 1;

    /// <summary>
    /// Sign = lowercase hex HMAC-SHA256(key, key + "." + ts + "." + nonce + "." + raw body), exactly
    /// as the client builds it; any missing part fails.
    /// </summary>
    public bool SignatureValid(string? ts, string? nonce, string body, string? sign)
    {
        if (string.IsNullOrEmpty(ts) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(sign)) return false;
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(serverKey));
        var expected = Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes($"{serverKey}.{ts}.{nonce}.{body}"))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(sign));
    }

    /// <summary>The response object for an action, or null when the action is unknown.</summary>
    public JsonObject? Handle(string action, string body)
    {
        var req = JsonNode.Parse(body) as JsonObject ?? [];
        lock (_lock)
        {
            return action switch
            {
                "user/verify" => Verify(req),
                "auth/check" => Check(req),
                "quota/record" => Record(req),
                "auth/poll" => new JsonObject { ["ok"] = true, ["pending"] = true },
                _ => null,
            };
        }
    }

    private User? ByToken(JsonObject req) => _byToken.GetValueOrDefault(req["welbeno_token"]?.GetValue<string>() ?? "");

    private static JsonObject Fail(string msg) => new() { ["ok"] = false, ["msg"] = msg };

    private JsonObject Verify(JsonObject req)
    {
        if (ByToken(req) is not { } u) return Fail("登录已失效");
        return new JsonObject
        {
            ["ok"] = true,
            ["user"] = new JsonObject { ["id"] = u.Id, ["username"] = u.Username, ["nickname"] = u.Nickname },
            ["balance"] = u.Balance,
        };
    }

    private JsonObject Check(JsonObject req)
    {
        if (ByToken(req) is not { } u) return Fail("登录已失效");
        var quotas = new JsonArray();
        foreach (var q in u.Quotas)
        {
            quotas.Add(new JsonObject
            {
                ["resource"] = q.Resource, ["unit"] = "次", ["cycle"] = "day", ["cycle_key"] = DateTime.Now.ToString("yyyy-MM-dd"),
                ["free"] = q.Free, ["used"] = q.Used,
                ["remaining"] = Math.Max(0, q.Free - q.Used), ["over"] = Math.Max(0, q.Used - q.Free),
                ["coin_price"] = q.CoinPrice, ["enabled"] = q.Enabled,
            });
        }
        return new JsonObject { ["ok"] = true, ["balance"] = u.Balance, ["quotas"] = quotas };
    }

    /// <summary>
    /// Units add to used; each unit beyond the free amount costs coin_price. When the balance cannot
    /// pay, nothing changes. A disabled or unknown quota is not metered and costs nothing.
    /// </summary>
    private JsonObject Record(JsonObject req)
    {
        if (!_byId.TryGetValue(req["user_id"]?.GetValue<int>() ?? 0, out var u)) return Fail("用户不存在");
        var resource = req["resource"]?.GetValue<string>() ?? "";
        var q = u.Quotas.FirstOrDefault(x => x.Resource == resource);
        if (q == null || !q.Enabled) return new JsonObject { ["ok"] = true, ["balance"] = u.Balance };

        long units = req["units"]?.GetValue<long>() ?? 1;
        long newUsed = q.Used + units;
        long charged = Math.Max(0, newUsed - q.Free) - Math.Max(0, q.Used - q.Free);
        long cost = charged * q.CoinPrice;
        if (cost > u.Balance) return Fail("葫芦币不足");
        q.Used = newUsed;
        u.Balance -= (int)cost;
        return new JsonObject { ["ok"] = true, ["balance"] = u.Balance };
    }

    /// <summary>
    /// Test-only, called in-process (never an HTTP action): creates a signed-in user with a new
    /// random token and daily quotas, and returns the token.
    /// </summary>
    public string CreateUser(string username, string nickname, int balance,
        IEnumerable<(string Resource, long Free, long Used, int CoinPrice, bool Enabled)> quotas)
    {
        lock (_lock)
        {
            var u = new User
            {
                Id = _nextId++,
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                Username = username,
                Nickname = nickname,
                Balance = balance,
                Quotas = quotas.Select(q => new Quota
                {
                    Resource = q.Resource, Free = q.Free, Used = q.Used, CoinPrice = q.CoinPrice, Enabled = q.Enabled,
                }).ToList(),
            };
            _byToken[u.Token] = u;
            _byId[u.Id] = u;
            return u.Token;
        }
    }
}
