// STAND-IN, not the real backend. It stands in for both servers EarnTime talks to: the cloud
// (sign-in plus the RPCs that BalanceSyncService calls) and the LAN server (/api/wallet and
// /api/activity/submit). Everything lives in memory and is lost when it stops.
// Start: dotnet run --project stubs/EarnTime.Server -- http://127.0.0.1:54321/
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:54321/";
if (!prefix.EndsWith('/')) prefix += "/";

var state = new ServerState();
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"[EarnTime.Server] stand-in listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    int status;
    object body;
    try
    {
        string path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        JsonObject input = ReadBody(context.Request);
        lock (state)
        {
            (status, body) = path switch
            {
                "/api/wallet" => (200, state.LanWallet.ToLanJson()),
                "/api/activity/submit" => (200, state.SubmitLan(input)),
                "/auth/v1/signup" => state.SignUp(context.Request),
                "/auth/v1/token" => state.Refresh(context.Request, input),
                _ when path.StartsWith("/rest/v1/rpc/", StringComparison.Ordinal) =>
                    state.Rpc(context.Request, path["/rest/v1/rpc/".Length..], input),
                _ => (404, ServerState.Error("not found"))
            };
        }
    }
    catch (Exception ex)
    {
        (status, body) = (400, ServerState.Error(ex.Message));
    }

    byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

static JsonObject ReadBody(HttpListenerRequest request)
{
    if (!request.HasEntityBody) return [];
    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    string text = reader.ReadToEnd();
    return string.IsNullOrWhiteSpace(text) ? [] : JsonNode.Parse(text) as JsonObject ?? [];
}

sealed class Wallet
{
    public string OwnerId = "";
    public int Balance;
    public long TotalEarned;
    public long TotalSpent;
    public int RateWork = 3;
    public int RateReward = 1;
    public readonly HashSet<string> UsedKeys = [];

    /// <summary>Work seconds become reward seconds at RateWork:RateReward, once per key.</summary>
    public int Grant(int workSeconds, string key)
    {
        if (workSeconds <= 0 || !UsedKeys.Add(key)) return 0;
        int granted = workSeconds * RateReward / RateWork;
        Balance += granted;
        TotalEarned += granted;
        return granted;
    }

    /// <summary>Takes at most the balance, once per key.</summary>
    public void Spend(int seconds, string key)
    {
        if (seconds <= 0 || !UsedKeys.Add(key)) return;
        int taken = Math.Min(seconds, Balance);
        Balance -= taken;
        TotalSpent += taken;
    }

    public object ToLanJson() => new { balanceSeconds = Balance, totalEarnedSeconds = TotalEarned, totalSpentSeconds = TotalSpent };
}

sealed class User
{
    public string Id = Guid.NewGuid().ToString();
    public Wallet Wallet = new();
    public string DeviceName = "Устройство";
    public string Platform = "unknown";
    public DateTime LastSeenUtc = DateTime.UtcNow;
}

sealed class PairingCode
{
    public required User Owner;
    public DateTime ExpiresUtc;
    public bool Used;
}

sealed class ServerState
{
    private const int AccessTokenSeconds = 3600;
    private const int PairingTtlSeconds = 600;

    private readonly Dictionary<string, User> _users = [];
    private readonly Dictionary<string, User> _accessTokens = [];
    private readonly Dictionary<string, User> _refreshTokens = [];
    private readonly Dictionary<string, PairingCode> _codes = [];

    public Wallet LanWallet { get; } = new();

    public static object Error(string message) => new { message };

    public object SubmitLan(JsonObject input)
    {
        int granted = LanWallet.Grant(Int(input, "durationSeconds"), Str(input, "idempotencyKey"));
        return new { status = "ok", grantedSeconds = granted, newBalance = LanWallet.Balance };
    }

    /// <summary>Anonymous sign-up: a new user with a wallet of its own.</summary>
    public (int, object) SignUp(HttpListenerRequest request)
    {
        if (string.IsNullOrEmpty(request.Headers["apikey"])) return (401, Error("No API key found in request"));
        var user = new User();
        user.Wallet.OwnerId = user.Id;
        _users[user.Id] = user;
        return (200, IssueSession(user));
    }

    public (int, object) Refresh(HttpListenerRequest request, JsonObject input)
    {
        if (string.IsNullOrEmpty(request.Headers["apikey"])) return (401, Error("No API key found in request"));
        if (!_refreshTokens.Remove(Str(input, "refresh_token"), out var user)) return (400, Error("Invalid Refresh Token"));
        return (200, IssueSession(user));
    }

    private object IssueSession(User user)
    {
        string access = NewToken(), refresh = NewToken();
        _accessTokens[access] = user;
        _refreshTokens[refresh] = user;
        return new { access_token = access, refresh_token = refresh, expires_in = AccessTokenSeconds, user = new { id = user.Id } };
    }

    public (int, object) Rpc(HttpListenerRequest request, string name, JsonObject p)
    {
        string auth = request.Headers["Authorization"] ?? "";
        if (string.IsNullOrEmpty(request.Headers["apikey"]) ||
            !auth.StartsWith("Bearer ", StringComparison.Ordinal) ||
            !_accessTokens.TryGetValue(auth["Bearer ".Length..], out var me))
            return (401, Error("JWT invalid or expired"));

        me.LastSeenUtc = DateTime.UtcNow;
        var wallet = me.Wallet;
        switch (name)
        {
            case "register_current_device":
                me.DeviceName = Str(p, "p_device_name");
                me.Platform = Str(p, "p_platform");
                return (200, new { status = "ok" });

            case "get_wallet":
                return (200, new
                {
                    balance_seconds = wallet.Balance,
                    total_earned_seconds = wallet.TotalEarned,
                    devices_count = Members(wallet).Count(),
                    rate_work = wallet.RateWork,
                    rate_reward = wallet.RateReward
                });

            case "submit_activity":
                int granted = wallet.Grant(Int(p, "p_duration_seconds"), Str(p, "p_idempotency_key"));
                return (200, new { granted_seconds = granted, new_balance = wallet.Balance });

            case "spend_chunk":
                wallet.Spend(Int(p, "p_requested_seconds"), Str(p, "p_idempotency_key"));
                return (200, new { new_balance = wallet.Balance });

            case "set_exchange_rate":
                int work = Int(p, "p_rate_work"), reward = Int(p, "p_rate_reward");
                if (work <= 0 || reward <= 0) return (400, Error("Курс должен быть положительным"));
                (wallet.RateWork, wallet.RateReward) = (work, reward);
                return (200, new { rate_work = work, rate_reward = reward });

            case "create_pairing_code":
                string code;
                do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"); while (_codes.ContainsKey(code));
                var expires = DateTime.UtcNow.AddSeconds(PairingTtlSeconds);
                _codes[code] = new PairingCode { Owner = me, ExpiresUtc = expires };
                return (200, new { code, formatted_code = $"{code[..3]}-{code[3..]}", expires_at = expires.ToString("O"), ttl_seconds = PairingTtlSeconds });

            case "claim_pairing_code":
                string claimed = new(Str(p, "p_code").Where(char.IsDigit).ToArray());
                if (!_codes.TryGetValue(claimed, out var pairing)) return (200, new { status = "error", error = "Код не найден" });
                if (pairing.Used) return (200, new { status = "error", error = "Код уже использован" });
                if (pairing.ExpiresUtc <= DateTime.UtcNow) return (200, new { status = "error", error = "Срок действия кода истёк" });
                if (pairing.Owner == me) return (200, new { status = "error", error = "Нельзя подключить устройство к самому себе" });
                pairing.Used = true;
                me.Wallet = pairing.Owner.Wallet;
                me.DeviceName = Str(p, "p_device_name");
                me.Platform = Str(p, "p_platform");
                return (200, new { status = "paired" });

            case "list_paired_devices":
                return (200, Members(wallet).Select(u => new
                {
                    user_id = u.Id,
                    device_name = u.DeviceName,
                    platform = u.Platform,
                    last_seen_at = u.LastSeenUtc.ToString("O"),
                    is_current = u == me,
                    is_owner = u.Id == wallet.OwnerId
                }).ToList());

            case "unlink_device":
                var target = Members(wallet).FirstOrDefault(u => u.Id == Str(p, "p_target_user_id"));
                if (target == null) return (400, Error("Устройство не найдено среди подключённых"));
                target.Wallet = new Wallet { OwnerId = target.Id };
                return (200, new { status = "unlinked" });

            default:
                return (404, Error($"Could not find the function public.{name}"));
        }
    }

    private IEnumerable<User> Members(Wallet wallet) => _users.Values.Where(u => u.Wallet == wallet);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static string Str(JsonObject o, string key) => o[key]?.GetValue<string>() ?? "";

    private static int Int(JsonObject o, string key) => o[key]?.GetValue<int>() ?? 0;
}
