/*
 * Tracks productive and entertainment time second by second and syncs it with either a LAN server
 * or Supabase (PostgREST RPCs plus Auth), chosen by the settings mode. Productive seconds build up
 * fractional credit that is cut into idempotency-keyed chunks, saved to a JSON queue file under
 * AppData and submitted strictly in order. Entertainment seconds are deducted from the local
 * balance at once and reported later in spend batches. The two flush methods share a non-blocking
 * _syncLock, _queueLock guards the counters and the queue, and _authSemaphore serializes session
 * setup. Callers observe results through the public properties and the OnBalanceUpdated and
 * OnLogUpdated events.
 */
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

public class BalanceSyncService
{
    /// <summary>
    /// Lower bound on accumulated productive credit before a chunk is cut; the real threshold is
    /// the larger of this and settings RateWork.
    /// </summary>
    private const int ActivityBatchMinSeconds = 15;
    /// <summary>
    /// A spend flush is triggered once this many entertainment seconds are unreported, or as soon
    /// as the local balance reaches zero.
    /// </summary>
    private const int SpendBatchSeconds = 10;
    /// <summary>
    /// Cap on persisted chunks; when exceeded, the oldest chunks are dropped first.
    /// </summary>
    private const int MaxPendingQueueChunks = 200;
    private readonly HttpClient _httpClient;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Full path of pending_activity.json in the EarnTime AppData folder; a ".tmp" sibling is used
    /// while saving.
    /// </summary>
    private readonly string _pendingQueuePath;
    /// <summary>
    /// Keeps only the newest 30 timestamped lines and is guarded by _logLock.
    /// </summary>
    private readonly List<string> _logs = new();
    private readonly object _logLock = new();
    /// <summary>
    /// Guards _pendingQueue, the unreported credit and spend counters, the spend key, source and
    /// tick time, and the balance writes made alongside them.
    /// </summary>
    private readonly object _queueLock = new();
    /// <summary>
    /// Ensures only one caller at a time refreshes or creates a session, so concurrent requests do
    /// not each sign up.
    /// </summary>
    private readonly SemaphoreSlim _authSemaphore = new(1, 1);
    /// <summary>
    /// Taken with a zero timeout by both flush methods, so a second flush returns at once instead
    /// of waiting or sending the same data twice.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private readonly List<PendingActivityChunk> _pendingQueue = [];
    /// <summary>
    /// Each productive second adds the clamped multiplier, so at 0.5 it takes 30 seconds to reach a
    /// threshold of 15.
    /// </summary>
    private double _unreportedProductiveCredit;
    /// <summary>
    /// Entertainment seconds already deducted from ServerBalanceSeconds but not yet confirmed by
    /// spend_chunk.
    /// </summary>
    private int _unreportedSpendSeconds;
    private string _pendingSpendSource = "";
    /// <summary>
    /// Idempotency key for the current spend batch; it is kept across failed attempts and replaced
    /// only after a successful flush.
    /// </summary>
    private string _pendingSpendKey = "";
    /// <summary>
    /// Time of the last counted entertainment second; RefreshBalanceAsync uses it to flush a small
    /// batch once spending has paused for 3 seconds.
    /// </summary>
    private DateTime _lastSpendTickUtc = DateTime.MinValue;
    /// <summary>
    /// Session access token; while null, requests carry the anon key as the bearer.
    /// </summary>
    private string? _jwtToken;
    /// <summary>
    /// Set once register_current_device succeeds and cleared by ResetAuthToken, so each new session
    /// registers again.
    /// </summary>
    private bool _deviceRegistered;

    /// <summary>
    /// In cloud mode this is the server balance minus still-unreported spend seconds, floored at
    /// zero.
    /// </summary>
    public int ServerBalanceSeconds { get; private set; }
    public int TotalWorkedTodaySeconds { get; private set; }
    public int TotalEarnedTodaySeconds { get; private set; }
    /// <summary>
    /// Every update keeps this value at least 1.
    /// </summary>
    public int ConnectedDevicesCount { get; private set; } = 1;
    public bool IsConnected { get; private set; }
    public string? LastErrorDetail { get; private set; }
    public string StatusSummary { get; private set; } = "Подключение...";

    public event Action? OnBalanceUpdated;
    public event Action? OnLogUpdated;

    /// <summary>
    /// Connect timeout is 5 s and total request timeout is 8 s, and pooled connections are recycled
    /// after 45 s. The pending queue is loaded here, so chunks left from a previous run go out with
    /// the next flush.
    /// </summary>
    public BalanceSyncService(SettingsService settingsService)
    {
        _settingsService = settingsService;
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromSeconds(45),
            ConnectTimeout = TimeSpan.FromSeconds(5)
        };
        _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EarnTime");
        Directory.CreateDirectory(appData);
        _pendingQueuePath = Path.Combine(appData, "pending_activity.json");
        LoadPendingQueue();
    }

    /// <summary>
    /// Clears only the in-memory token, the access token in the settings object (without saving)
    /// and the registration flag. The refresh token stays, so the next EnsureSupabaseAuthAsync
    /// tries a refresh before anonymous signup.
    /// </summary>
    public void ResetAuthToken()
    {
        _jwtToken = null;
        _settingsService.Settings.AuthAccessToken = "";
        _deviceRegistered = false;
    }

    /// <summary>
    /// Wipes and saves every stored auth field, so the next auth call has no refresh token and
    /// falls through to a new anonymous signup.
    /// </summary>
    public void ClearStoredSession()
    {
        var settings = _settingsService.Settings;
        settings.AuthAccessToken = "";
        settings.AuthRefreshToken = "";
        settings.AuthUserId = "";
        settings.AuthExpiresAtUnix = 0;
        _settingsService.SaveSettings(settings);
        ResetAuthToken();
    }

    public IReadOnlyList<string> GetRecentLogs(int maxCount = 4)
    {
        lock (_logLock)
        {
            // Returns a copy taken under the lock; with 30 entries and maxCount 4, it skips 26 and
            // returns the last four.
            return _logs.Count <= maxCount ? _logs.ToList() : _logs.Skip(_logs.Count - maxCount).ToList();
        }
    }

    public string GetFullDiagnosticsText()
    {
        lock (_logLock)
        {
            var sb = new StringBuilder();
            // The last error, if any, comes first, separated from the log lines by a "---" line.
            if (!string.IsNullOrWhiteSpace(LastErrorDetail))
            {
                sb.AppendLine(LastErrorDetail);
                sb.AppendLine("---");
            }
            foreach (var line in _logs)
                sb.AppendLine(line);
            return sb.ToString().Trim();
        }
    }

    private void AppendLog(string message)
    {
        lock (_logLock)
        {
            _logs.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
            // The list never exceeds 30 lines because the oldest is removed after each add.
            if (_logs.Count > 30)
                _logs.RemoveAt(0);
        }
        // The event is raised after _logLock is released, so handlers run without holding it.
        OnLogUpdated?.Invoke();
    }

    /// <summary>
    /// Trailing slashes are trimmed so appended paths like "/rest/v1/..." join with a single slash;
    /// an empty setting falls back to the fixed default.
    /// </summary>
    private static string ResolveCloudUrl(AppSettingsData s) =>
        (string.IsNullOrWhiteSpace(s.SupabaseUrl) ? "https://cloud-project.example" : s.SupabaseUrl).TrimEnd('/');

    /// <summary>
    /// A configured key is trimmed of whitespace; an empty one falls back to the fixed literal.
    /// </summary>
    private static string ResolveAnonKey(AppSettingsData s) =>
        !string.IsNullOrWhiteSpace(s.SupabaseAnonKey)
            ? s.SupabaseAnonKey.Trim()
            : "YOUR_SUPABASE_PUBLISHABLE_KEY";

    /// <summary>
    /// Meant to be called once per tracked second. Idle, locked or app-paused seconds count toward
    /// neither earning nor spending, and categories other than Productive and Entertainment are
    /// ignored.
    /// </summary>
    public async Task ProcessActivitySecond(ActivityInfo activity)
    {
        if (activity.Category == AppCategory.Productive && !activity.IsIdlePaused && !activity.IsLocked && !activity.IsAppPaused)
        {
            // Out-of-range multipliers are forced into 0.1–1.0: for example 1.5 becomes 1.0 and 0
            // becomes 0.1.
            var multiplier = Math.Clamp(activity.WorkRateMultiplier, 0.1, 1.0);
            int? reportChunk = null;
            lock (_queueLock)
            {
                TotalWorkedTodaySeconds++;
                _unreportedProductiveCredit += multiplier;
                // With RateWork 60 the threshold is 60; with RateWork 10 it is raised to 15.
                var threshold = Math.Max(ActivityBatchMinSeconds, _settingsService.Settings.RateWork);
                if (_unreportedProductiveCredit >= threshold)
                {
                    // Only whole seconds are sent and the fraction carries over: credit 15.7 gives
                    // a chunk of 15 and leaves 0.7.
                    var chunk = (int)Math.Floor(_unreportedProductiveCredit);
                    _unreportedProductiveCredit -= chunk;
                    reportChunk = chunk;
                }
            }
            // Network work happens outside _queueLock; the chunk is already persisted before any
            // sending is tried.
            if (reportChunk is { } rc)
            {
                EnqueuePendingChunk(rc);
                // If another flush holds _syncLock this returns at once, and the chunk waits in
                // the queue for a later flush.
                await FlushPendingQueueAsync();
            }
        }
        else if (activity.Category == AppCategory.Entertainment && !activity.IsIdlePaused && !activity.IsLocked && !activity.IsAppPaused)
        {
            bool shouldFlushNow = false;
            lock (_queueLock)
            {
                // Seconds are counted while the local balance is positive or a batch is already
                // open. With zero balance and nothing pending, the second is not recorded.
                if (ServerBalanceSeconds > 0 || _unreportedSpendSeconds > 0)
                {
                    if (ServerBalanceSeconds > 0)
                        ServerBalanceSeconds = Math.Max(0, ServerBalanceSeconds - 1);

                    _unreportedSpendSeconds++;
                    _lastSpendTickUtc = DateTime.UtcNow;
                    // Prefers the browser domain, then the process name, then "windows"; the whole
                    // batch reports the last second's source.
                    _pendingSpendSource = string.IsNullOrWhiteSpace(activity.BrowserDomain)
                        ? (string.IsNullOrWhiteSpace(activity.ProcessName) ? "windows" : activity.ProcessName)
                        : activity.BrowserDomain;
                    // One key per batch, created on the batch's first second and reused by every
                    // retry of that batch.
                    if (string.IsNullOrEmpty(_pendingSpendKey))
                        _pendingSpendKey = Guid.NewGuid().ToString();

                    // Flushes at 10 seconds, or at once when the local balance hits zero, so the
                    // server sees the balance run out without delay.
                    if (_unreportedSpendSeconds >= SpendBatchSeconds || ServerBalanceSeconds == 0)
                        shouldFlushNow = true;
                }
            }
            // Raised on every entertainment second, even when nothing was counted.
            OnBalanceUpdated?.Invoke();
            if (shouldFlushNow)
                await FlushPendingSpendAsync();
        }
    }

    /// <summary>
    /// Reports at most 300 unreported spend seconds per call. It returns silently if another flush
    /// holds _syncLock or nothing is pending. All errors are logged rather than thrown.
    /// </summary>
    public async Task FlushPendingSpendAsync()
    {
        if (!await _syncLock.WaitAsync(0))
            return;

        try
        {
            int chunk;
            string source;
            string idempKey;

            lock (_queueLock)
            {
                // Returning here still runs the finally block, which releases _syncLock.
                if (_unreportedSpendSeconds <= 0)
                    return;
                // Caps a request at 300 seconds: with 420 pending, 300 are sent and 120 stay for a
                // later call under a fresh key.
                chunk = Math.Min(_unreportedSpendSeconds, 300);
                source = string.IsNullOrWhiteSpace(_pendingSpendSource) ? "windows" : _pendingSpendSource;
                if (string.IsNullOrEmpty(_pendingSpendKey))
                    _pendingSpendKey = Guid.NewGuid().ToString();
                idempKey = _pendingSpendKey;
            }

            var settings = _settingsService.Settings;
            // Auth failure throws into the catch below, leaving the counters untouched so the
            // seconds are retried later.
            await EnsureSupabaseAuthAsync(settings);

            var payload = new
            {
                p_device_id = Environment.MachineName,
                p_requested_seconds = chunk,
                p_app_package = source,
                p_idempotency_key = idempKey
            };

            var response = await SendSupabaseRpcAsync(settings, "spend_chunk", payload);
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A response without new_balance keeps the current local value.
                var newBalance = root.TryGetProperty("new_balance", out var nb) ? nb.GetInt32() : ServerBalanceSeconds;

                lock (_queueLock)
                {
                    // Only the sent amount is subtracted, so seconds counted while the request was
                    // in flight stay pending and get a new key.
                    _unreportedSpendSeconds = Math.Max(0, _unreportedSpendSeconds - chunk);
                    _pendingSpendKey = _unreportedSpendSeconds > 0 ? Guid.NewGuid().ToString() : "";
                    // For example, new_balance 100 with 4 seconds counted during the request shows
                    // 96.
                    ServerBalanceSeconds = Math.Max(0, newBalance - _unreportedSpendSeconds);
                }

                IsConnected = true;
                LastErrorDetail = null;
                StatusSummary = FormatCloudSummary();
                OnBalanceUpdated?.Invoke();
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The pending seconds and key stay as they are; the next call re-authenticates and
                // resends the same batch.
                ResetAuthToken();
            }
            else
            {
                var err = await response.Content.ReadAsStringAsync();
                AppendLog($"Spend err: {ExtractRpcError(response.StatusCode.ToString(), err)}");
            }
        }
        catch (Exception ex)
        {
            AppendLog($"Spend err: {ex.Message}");
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Splits a duration into chunks of at most 300 seconds, each with its own key: 700 becomes
    /// 300, 300 and 100. It then trims the queue to MaxPendingQueueChunks and saves it while still
    /// holding _queueLock.
    /// </summary>
    private void EnqueuePendingChunk(int durationSeconds)
    {
        if (durationSeconds <= 0) return;
        lock (_queueLock)
        {
            var rem = durationSeconds;
            while (rem > 0)
            {
                var take = Math.Min(rem, 300);
                _pendingQueue.Add(new PendingActivityChunk { DurationSeconds = take, IdempotencyKey = Guid.NewGuid().ToString() });
                rem -= take;
            }

            // Защита от бесконечного роста очереди в офлайне.
            if (_pendingQueue.Count > MaxPendingQueueChunks)
                _pendingQueue.RemoveRange(0, _pendingQueue.Count - MaxPendingQueueChunks);
            SavePendingQueueLocked();
        }
    }

    /// <summary>
    /// Submits queued chunks oldest first and stops at the first failure, so a later chunk is never
    /// sent ahead of an earlier one. The head is read under the lock, but the request runs outside
    /// it.
    /// </summary>
    public async Task FlushPendingQueueAsync()
    {
        if (!await _syncLock.WaitAsync(0)) return;
        try
        {
            while (true)
            {
                PendingActivityChunk? next;
                lock (_queueLock)
                {
                    next = _pendingQueue.FirstOrDefault();
                }
                if (next == null) break;

                // On failure the chunk stays at the head and is retried with the same key on the
                // next flush.
                var ok = await SubmitActivityChunkAsync(next.DurationSeconds, next.IdempotencyKey);
                if (!ok) break;

                lock (_queueLock)
                {
                    // The head is removed only if it is still the chunk just sent; a trim by
                    // EnqueuePendingChunk during the request can have dropped it.
                    if (_pendingQueue.Count > 0 && _pendingQueue[0].IdempotencyKey == next.IdempotencyKey)
                    {
                        _pendingQueue.RemoveAt(0);
                        SavePendingQueueLocked();
                    }
                }
            }
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Serialized with default System.Text.Json settings, so the file holds objects with
    /// DurationSeconds and IdempotencyKey properties.
    /// </summary>
    private sealed class PendingActivityChunk
    {
        public int DurationSeconds { get; set; }
        public string IdempotencyKey { get; set; } = "";
    }

    /// <summary>
    /// Runs once from the constructor and replaces the in-memory queue with the file contents.
    /// Entries with a non-positive duration or blank key are skipped. A missing, null or unreadable
    /// file leaves the queue empty.
    /// </summary>
    private void LoadPendingQueue()
    {
        try
        {
            if (!File.Exists(_pendingQueuePath)) return;
            var json = File.ReadAllText(_pendingQueuePath, Encoding.UTF8);
            var loaded = JsonSerializer.Deserialize<List<PendingActivityChunk>>(json);
            if (loaded == null) return;
            lock (_queueLock)
            {
                _pendingQueue.Clear();
                foreach (var item in loaded)
                {
                    if (item.DurationSeconds > 0 && !string.IsNullOrWhiteSpace(item.IdempotencyKey))
                        _pendingQueue.Add(item);
                }
            }
        }
        catch
        {
            // битый файл очереди не должен валить сервис
        }
    }

    /// <summary>
    /// Must be called with _queueLock held because it serializes the shared list. The JSON is
    /// written to a .tmp file and then moved over the real file with overwrite, so a failed write
    /// never leaves the main file half-written.
    /// </summary>
    private void SavePendingQueueLocked()
    {
        try
        {
            var json = JsonSerializer.Serialize(_pendingQueue);
            var tmp = _pendingQueuePath + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            File.Move(tmp, _pendingQueuePath, true);
        }
        catch
        {
            // silent: локальный файл очереди не должен мешать основной работе
        }
    }

    /// <summary>
    /// Saves the new rate locally first in every mode and only pushes it to the server in cloud
    /// mode. If the set_exchange_rate RPC returns a non-success status, a direct PATCH on
    /// user_settings is tried. Any failure is logged, not thrown.
    /// </summary>
    public async Task UpdateExchangeRateAsync(int rateWork, int rateReward)
    {
        var settings = _settingsService.Settings;
        settings.RateWork = rateWork;
        settings.RateReward = rateReward;
        _settingsService.SaveSettings(settings);

        if (settings.Mode == SyncBackendMode.SupabaseCloud)
        {
            try
            {
                await EnsureSupabaseAuthAsync(settings);
                var payload = new { p_rate_work = rateWork, p_rate_reward = rateReward };
                var resp = await SendSupabaseRpcAsync(settings, "set_exchange_rate", payload);
                if (!resp.IsSuccessStatusCode)
                {
                    var req = new HttpRequestMessage(HttpMethod.Patch,
                        $"{ResolveCloudUrl(settings)}/rest/v1/user_settings");
                    var anonKey = ResolveAnonKey(settings);
                    req.Headers.Add("apikey", anonKey);
                    // Uses the session token when present, otherwise the anon key, just as
                    // SendSupabaseRpcAsync does.
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken ?? anonKey);
                    // Asks PostgREST to return no body on success.
                    req.Headers.Add("Prefer", "return=minimal");
                    req.Content = new StringContent(JsonSerializer.Serialize(new { rate_work = rateWork, rate_reward = rateReward }),
                        Encoding.UTF8, "application/json");
                    (await _httpClient.SendAsync(req)).EnsureSuccessStatusCode();
                }
                AppendLog($"Курс обновлён: {rateWork}:{rateReward}");
            }
            catch (Exception ex)
            {
                AppendLog("Курс (облако): " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Order matters: the activity queue is flushed first and pending spend second, so the wallet
    /// fetched afterwards already includes both. For example, 4 unreported spend seconds whose last
    /// tick was 5 s ago are flushed even though the batch of 10 is not full.
    /// </summary>
    public async Task RefreshBalanceAsync()
    {
        await FlushPendingQueueAsync();
        bool shouldSpend;
        lock (_queueLock)
        {
            shouldSpend = _unreportedSpendSeconds > 0 &&
                          (_unreportedSpendSeconds >= SpendBatchSeconds ||
                           (DateTime.UtcNow - _lastSpendTickUtc).TotalSeconds >= 3);
        }
        if (shouldSpend)
            await FlushPendingSpendAsync();

        var settings = _settingsService.Settings;
        if (settings.Mode == SyncBackendMode.LocalServer)
            await RefreshLocalBalanceAsync(settings.LocalServerUrl);
        else
            await RefreshSupabaseBalanceAsync(settings);
    }

    /// <summary>
    /// Always uses the Supabase backend, whatever the mode. A missing code or formatted_code
    /// property throws and comes back as an error; a missing expiry defaults to 10 minutes and a
    /// missing TTL to 600 seconds.
    /// </summary>
    public async Task<(bool Success, PairingCodeResult? Code, string? Error)> CreatePairingCodeAsync()
    {
        var settings = _settingsService.Settings;
        try
        {
            await EnsureSupabaseAuthAsync(settings);
            var payload = new
            {
                p_device_name = Environment.MachineName,
                p_platform = "windows"
            };
            var response = await SendSupabaseRpcAsync(settings, "create_pairing_code", payload);
            var raw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var err = ExtractRpcError(response.StatusCode.ToString(), raw);
                AppendLog($"Pairing code err: {err}");
                return (false, null, err);
            }

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var result = new PairingCodeResult
            {
                Code = root.GetProperty("code").GetString() ?? "",
                FormattedCode = root.GetProperty("formatted_code").GetString() ?? "",
                ExpiresAtUtc = root.TryGetProperty("expires_at", out var exp) ? exp.GetDateTime().ToUniversalTime() : DateTime.UtcNow.AddMinutes(10),
                TtlSeconds = root.TryGetProperty("ttl_seconds", out var ttl) ? ttl.GetInt32() : 600
            };
            AppendLog("Создан одноразовый код сопряжения");
            return (true, result, null);
        }
        catch (Exception ex)
        {
            AppendLog($"Pairing err: {ex.Message}");
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Succeeds only when the response reports status "paired"; any other successful response
    /// returns its error field or a default message. After pairing, the balance is refreshed
    /// because the wallet is now shared.
    /// </summary>
    public async Task<(bool Success, string? Error)> ClaimPairingCodeAsync(string rawCode)
    {
        var settings = _settingsService.Settings;
        try
        {
            await EnsureSupabaseAuthAsync(settings);
            var payload = new
            {
                p_code = rawCode.Trim(),
                p_device_name = Environment.MachineName,
                p_platform = "windows"
            };
            var res = await SendSupabaseRpcAsync(settings, "claim_pairing_code", payload);
            var raw = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                var err = ExtractRpcError(res.StatusCode.ToString(), raw);
                AppendLog($"Claim code err: {err}");
                return (false, err);
            }
            using var doc = JsonDocument.Parse(raw);
            var status = doc.RootElement.TryGetProperty("status", out var st) ? st.GetString() : "";
            if (status == "paired")
            {
                await RefreshBalanceAsync();
                AppendLog("Устройство привязано по коду");
                return (true, "Устройство успешно подключено к общему балансу.");
            }
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Не удалось подключиться по коду.";
            AppendLog($"Claim code: {error}");
            return (false, error ?? "Ошибка привязки");
        }
        catch (Exception ex)
        {
            AppendLog($"Claim err: {ex.Message}");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// A non-array response gives an empty list, and ConnectedDevicesCount becomes 1. An item
    /// missing user_id, device_name or platform throws, and the whole call returns failure.
    /// Failures here are not logged.
    /// </summary>
    public async Task<(bool Success, List<PairedDeviceInfo> Devices, string? Error)> GetPairedDevicesAsync()
    {
        var settings = _settingsService.Settings;
        try
        {
            await EnsureSupabaseAuthAsync(settings);
            var res = await SendSupabaseRpcAsync(settings, "list_paired_devices", new { });
            var raw = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
                return (false, new List<PairedDeviceInfo>(), ExtractRpcError(res.StatusCode.ToString(), raw));

            var list = new List<PairedDeviceInfo>();
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    list.Add(new PairedDeviceInfo
                    {
                        UserId = item.GetProperty("user_id").GetString() ?? "",
                        DeviceName = item.GetProperty("device_name").GetString() ?? "Устройство",
                        Platform = item.GetProperty("platform").GetString() ?? "unknown",
                        LastSeenAtUtc = item.TryGetProperty("last_seen_at", out var ls) ? ls.GetDateTime().ToUniversalTime() : DateTime.UtcNow,
                        IsCurrent = item.TryGetProperty("is_current", out var cur) && cur.GetBoolean(),
                        IsOwner = item.TryGetProperty("is_owner", out var own) && own.GetBoolean()
                    });
                }
            }
            // At least 1, so the current device is always counted.
            ConnectedDevicesCount = Math.Max(1, list.Count);
            return (true, list, null);
        }
        catch (Exception ex)
        {
            return (false, new List<PairedDeviceInfo>(), ex.Message);
        }
    }

    /// <summary>
    /// After unlinking, the balance is refreshed because the wallet and device count may have
    /// changed.
    /// </summary>
    public async Task<(bool Success, string? Error)> UnlinkDeviceAsync(string targetUserId)
    {
        var settings = _settingsService.Settings;
        try
        {
            await EnsureSupabaseAuthAsync(settings);
            var res = await SendSupabaseRpcAsync(settings, "unlink_device", new { p_target_user_id = targetUserId });
            var raw = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
                return (false, ExtractRpcError(res.StatusCode.ToString(), raw));
            AppendLog("Устройство отвязано");
            await RefreshBalanceAsync();
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// The measured time covers the whole RefreshBalanceAsync, including any pending flushes before
    /// the wallet read. Success is read from IsConnected afterwards.
    /// </summary>
    public async Task<(bool Success, long ElapsedMs, string Message)> PingServerAsync()
    {
        var sw = Stopwatch.StartNew();
        await RefreshBalanceAsync();
        sw.Stop();
        var msg = IsConnected
            ? $"Ping OK ({sw.ElapsedMilliseconds} ms)"
            : $"Ping FAIL ({sw.ElapsedMilliseconds} ms): {LastErrorDetail ?? StatusSummary}";
        AppendLog(msg);
        return (IsConnected, sw.ElapsedMilliseconds, msg);
    }

    /// <summary>
    /// Reads /api/wallet on the LAN server, with JSON bound through System.Net.Http.Json web
    /// defaults. Unlike the cloud path, the balance is taken as is, without subtracting unreported
    /// spend seconds.
    /// </summary>
    private async Task RefreshLocalBalanceAsync(string localUrl)
    {
        try
        {
            var url = localUrl.TrimEnd('/') + "/api/wallet";
            var wallet = await _httpClient.GetFromJsonAsync<LocalWalletDto>(url);
            if (wallet != null)
            {
                // Used to log only the switch from offline to online, not every successful poll.
                var wasDisconnected = !IsConnected;
                ServerBalanceSeconds = wallet.BalanceSeconds;
                TotalEarnedTodaySeconds = wallet.TotalEarnedSeconds;
                IsConnected = true;
                LastErrorDetail = null;
                StatusSummary = "Онлайн · LAN";
                if (wasDisconnected)
                    AppendLog("LAN подключен (" + localUrl + ")");
                OnBalanceUpdated?.Invoke();
            }
        }
        catch (Exception ex)
        {
            var wasConnected = IsConnected;
            // Logs only when the state changes, either from connected to failed or to a different
            // message, so repeated identical failures do not flood the log.
            var changed = wasConnected || LastErrorDetail != ex.Message;
            IsConnected = false;
            LastErrorDetail = ex.Message;
            StatusSummary = "Нет связи · Повторить";
            if (changed) AppendLog("LAN err: " + ex.Message);
            OnBalanceUpdated?.Invoke();
        }
    }


    /// <summary>
    /// Reads get_wallet, subtracts spend still in flight and adopts a server-side exchange rate
    /// that differs. A 401 resets the token quietly, while other failures mark the service offline
    /// and log only when the message changes.
    /// </summary>
    private async Task RefreshSupabaseBalanceAsync(AppSettingsData settings)
    {
        try
        {
            await EnsureSupabaseAuthAsync(settings);
            var response = await SendSupabaseRpcAsync(settings, "get_wallet", new { });
            if (response.IsSuccessStatusCode)
            {
                var wasDisconnected = !IsConnected;
                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                int spendingInFlight;
                lock (_queueLock) { spendingInFlight = _unreportedSpendSeconds; }

                // For example, balance_seconds 120 with 5 unreported spend seconds shows 115,
                // never less than 0.
                ServerBalanceSeconds = Math.Max(0, root.GetProperty("balance_seconds").GetInt32() - spendingInFlight);
                // Read as a 64-bit value and then cast to int.
                TotalEarnedTodaySeconds = (int)root.GetProperty("total_earned_seconds").GetInt64();
                ConnectedDevicesCount = root.TryGetProperty("devices_count", out var dc) ? Math.Max(1, dc.GetInt32()) : 1;

                // The rate is adopted only when rate_work is present, positive and different from
                // the local value; a missing rate_reward then defaults to 1.
                if (root.TryGetProperty("rate_work", out var rw) && rw.GetInt32() > 0 && rw.GetInt32() != settings.RateWork)
                {
                    settings.RateWork = rw.GetInt32();
                    settings.RateReward = root.TryGetProperty("rate_reward", out var rr) ? rr.GetInt32() : 1;
                    _settingsService.SaveSettings(settings);
                }

                IsConnected = true;
                LastErrorDetail = null;
                StatusSummary = FormatCloudSummary();
                if (wasDisconnected)
                    AppendLog("Облако подключено");
                OnBalanceUpdated?.Invoke();
            }
            else
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Nothing is logged here; the next refresh goes through
                    // EnsureSupabaseAuthAsync, which restores the session via the refresh token.
                    ResetAuthToken();
                    IsConnected = false;
                    LastErrorDetail = "Сессия истекла, выполняем переавторизацию...";
                    StatusSummary = "Нет связи · Повторить";
                    OnBalanceUpdated?.Invoke();
                    return;
                }

                var body = await response.Content.ReadAsStringAsync();
                var friendly = ExtractRpcError(response.StatusCode.ToString(), body);
                var wasConnected = IsConnected;
                var changed = wasConnected || LastErrorDetail != friendly;
                IsConnected = false;
                LastErrorDetail = friendly;
                StatusSummary = "Нет связи · Повторить";
                if (changed)
                    AppendLog(friendly);
                OnBalanceUpdated?.Invoke();
            }
        }
        catch (Exception ex)
        {
            var wasConnected = IsConnected;
            var changed = wasConnected || LastErrorDetail != ex.Message;
            IsConnected = false;
            LastErrorDetail = ex.Message;
            StatusSummary = "Нет связи · Повторить";
            if (changed)
                AppendLog("Cloud err: " + ex.Message);
            OnBalanceUpdated?.Invoke();
        }
    }

    /// <summary>
    /// The backend is chosen from the current mode for each chunk, so queued chunks go to whichever
    /// backend is active when they are flushed.
    /// </summary>
    private async Task<bool> SubmitActivityChunkAsync(int durationSeconds, string idempotencyKey)
    {
        var settings = _settingsService.Settings;
        if (settings.Mode == SyncBackendMode.LocalServer)
            return await SubmitLocalActivityAsync(settings.LocalServerUrl, durationSeconds, idempotencyKey);
        return await SubmitSupabaseActivityAsync(settings, durationSeconds, idempotencyKey);
    }

    /// <summary>
    /// Posts the chunk to /api/activity/submit. Any non-success status returns false with no state
    /// change, so the chunk stays queued. A success with an empty body still counts as sent.
    /// </summary>
    private async Task<bool> SubmitLocalActivityAsync(string localUrl, int durationSeconds, string idempotencyKey)
    {
        try
        {
            var url = localUrl.TrimEnd('/') + "/api/activity/submit";
            var payload = new
            {
                deviceId = Environment.MachineName,
                durationSeconds = durationSeconds,
                idempotencyKey = idempotencyKey
            };
            var response = await _httpClient.PostAsJsonAsync(url, payload);
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadFromJsonAsync<LocalSubmitDto>();
                if (body != null)
                {
                    // The LAN server's balance replaces the local one directly.
                    ServerBalanceSeconds = body.NewBalance;
                    IsConnected = true;
                    LastErrorDetail = null;
                    StatusSummary = "Онлайн · LAN";
                    if (body.GrantedSeconds > 0)
                        AppendLog($"LAN +{body.GrantedSeconds}s -> {ServerBalanceSeconds}s");
                    OnBalanceUpdated?.Invoke();
                }
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            IsConnected = false;
            LastErrorDetail = ex.Message;
            StatusSummary = "Нет связи · Повторить";
            AppendLog("LAN send err: " + ex.Message);
            OnBalanceUpdated?.Invoke();
            return false;
        }
    }

    /// <summary>
    /// Returns true only when submit_activity succeeds. The balance it shows is new_balance minus
    /// unreported spend seconds, floored at zero.
    /// </summary>
    private async Task<bool> SubmitSupabaseActivityAsync(AppSettingsData settings, int durationSeconds, string idempotencyKey)
    {
        try
        {
            await EnsureSupabaseAuthAsync(settings);
            var payload = new
            {
                p_device_id = Environment.MachineName,
                p_duration_seconds = durationSeconds,
                p_idempotency_key = idempotencyKey
            };
            var response = await SendSupabaseRpcAsync(settings, "submit_activity", payload);
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // If granted_seconds or new_balance is missing, the exception below marks the
                // service offline and the chunk stays queued.
                var granted = root.GetProperty("granted_seconds").GetInt32();
                lock (_queueLock) { ServerBalanceSeconds = Math.Max(0, (int)root.GetProperty("new_balance").GetInt64() - _unreportedSpendSeconds); }
                IsConnected = true;
                LastErrorDetail = null;
                StatusSummary = FormatCloudSummary();
                if (granted > 0)
                    AppendLog($"Cloud +{granted}s -> {ServerBalanceSeconds}s");
                OnBalanceUpdated?.Invoke();
                return true;
            }

            // A 401 drops the token so the next attempt re-authenticates; other non-success
            // statuses just return false without logging.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                ResetAuthToken();
            return false;
        }
        catch (Exception ex)
        {
            IsConnected = false;
            LastErrorDetail = ex.Message;
            StatusSummary = "Нет связи · Повторить";
            AppendLog("Cloud send err: " + ex.Message);
            OnBalanceUpdated?.Invoke();
            return false;
        }
    }

    /// <summary>
    /// Posts to /rest/v1/rpc/{rpcName} with the anon key in apikey and the session token (or the
    /// anon key) as bearer. It does not throw on non-success status, so callers check it, but
    /// transport errors propagate.
    /// </summary>
    private async Task<HttpResponseMessage> SendSupabaseRpcAsync(AppSettingsData settings, string rpcName, object payload)
    {
        var url = $"{ResolveCloudUrl(settings)}/rest/v1/rpc/{rpcName}";
        var anonKey = ResolveAnonKey(settings);
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("apikey", anonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _jwtToken ?? anonKey);
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        return await _httpClient.SendAsync(request);
    }

    /// <summary>
    /// A session counts as valid only with more than 90 seconds left, so one expiring at now+60 is
    /// renewed. The check runs once without the semaphore and again after acquiring it, so waiting
    /// callers reuse the session the first one set up. The fallbacks run in order: stored access
    /// token, then refresh token, then anonymous signup.
    /// </summary>
    private async Task EnsureSupabaseAuthAsync(AppSettingsData settings)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!string.IsNullOrEmpty(_jwtToken) && settings.AuthExpiresAtUnix > now + 90)
            return;

        await _authSemaphore.WaitAsync();
        try
        {
            now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!string.IsNullOrEmpty(_jwtToken) && settings.AuthExpiresAtUnix > now + 90)
                return;

            var baseUrl = ResolveCloudUrl(settings);
            var anonKey = ResolveAnonKey(settings);
            // Restores a saved, still-valid token after a restart, when _jwtToken starts out null.
            if (!string.IsNullOrWhiteSpace(settings.AuthAccessToken) && settings.AuthExpiresAtUnix > now + 90)
            {
                _jwtToken = settings.AuthAccessToken;
                await RegisterCurrentDeviceBestEffortAsync(settings);
                return;
            }

            if (!string.IsNullOrWhiteSpace(settings.AuthRefreshToken))
            {
                var refreshReq = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/auth/v1/token?grant_type=refresh_token");
                refreshReq.Headers.Add("apikey", anonKey);
                refreshReq.Content = new StringContent(JsonSerializer.Serialize(new { refresh_token = settings.AuthRefreshToken }), Encoding.UTF8, "application/json");
                var refreshRes = await _httpClient.SendAsync(refreshReq);
                if (refreshRes.IsSuccessStatusCode)
                {
                    await SaveAuthSessionFromResponseAsync(settings, refreshRes);
                    await RegisterCurrentDeviceBestEffortAsync(settings);
                    return;
                }

                // Если рефреш временно недоступен (5xx/429), не затираем локальную сессию.
                if ((int)refreshRes.StatusCode >= 500 || refreshRes.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    throw new InvalidOperationException($"Временная ошибка сервера ({(int)refreshRes.StatusCode}), сессия сохранена.");
            }

            // Reached when there is no refresh token or the refresh was rejected with a 4xx other
            // than 429; signup with an empty body creates a new anonymous user and so a new
            // identity.
            var anonReq = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/auth/v1/signup");
            anonReq.Headers.Add("apikey", anonKey);
            anonReq.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            var anonRes = await _httpClient.SendAsync(anonReq);
            var body = await anonRes.Content.ReadAsStringAsync();
            if (anonRes.IsSuccessStatusCode)
            {
                SaveAuthSessionFromJson(settings, body);
                AppendLog("Создана анонимная сессия устройства");
                await RegisterCurrentDeviceBestEffortAsync(settings);
                return;
            }

            // Callers catch this and show the extracted message.
            throw new InvalidOperationException(ExtractRpcError(anonRes.StatusCode.ToString(), body));
        }
        finally
        {
            _authSemaphore.Release();
        }
    }

    private async Task SaveAuthSessionFromResponseAsync(AppSettingsData settings, HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        SaveAuthSessionFromJson(settings, body);
    }

    /// <summary>
    /// Takes access_token, refresh_token, expires_in (default 3600) and user.id from an auth
    /// response. A missing access token throws before anything is changed. An absent refresh token
    /// or user id keeps the stored one. Expiry is computed from the local clock, for example now +
    /// 3600.
    /// </summary>
    private void SaveAuthSessionFromJson(AppSettingsData settings, string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var accessToken = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
        var refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
        var expiresIn = root.TryGetProperty("expires_in", out var ei) ? ei.GetInt64() : 3600;
        var userId = root.TryGetProperty("user", out var u) && u.TryGetProperty("id", out var uid)
            ? uid.GetString()
            : settings.AuthUserId;

        if (string.IsNullOrWhiteSpace(accessToken))
            throw new InvalidOperationException("Сервер не вернул access_token.");

        _jwtToken = accessToken;
        settings.AuthAccessToken = accessToken;
        if (!string.IsNullOrWhiteSpace(refreshToken))
            settings.AuthRefreshToken = refreshToken;
        if (!string.IsNullOrWhiteSpace(userId))
            settings.AuthUserId = userId;
        settings.AuthExpiresAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn;
        _settingsService.SaveSettings(settings);
    }

    /// <summary>
    /// Runs at most once per session until ResetAuthToken clears the flag. A failed or rejected
    /// call is swallowed and retried only when EnsureSupabaseAuthAsync next has to restore or renew
    /// the session.
    /// </summary>
    private async Task RegisterCurrentDeviceBestEffortAsync(AppSettingsData settings)
    {
        if (_deviceRegistered) return;
        try
        {
            var payload = new { p_device_name = Environment.MachineName, p_platform = "windows" };
            var res = await SendSupabaseRpcAsync(settings, "register_current_device", payload);
            if (res.IsSuccessStatusCode)
                _deviceRegistered = true;
        }
        catch
        {
            // Не блокируем работу если RPC регистрации устройства временно недоступен.
        }
    }

    private string FormatCloudSummary()
    {
        // The device count is appended only when more than one device shares the balance.
        return ConnectedDevicesCount <= 1 ? "Онлайн · Облако" : $"Онлайн · Облако ({ConnectedDevicesCount} устр.)";
    }

    /// <summary>
    /// The anonymous-signups-disabled code is checked first, then the message, msg and
    /// error_description fields in turn. An empty or non-JSON body, or a JSON array (whose
    /// TryGetProperty throws), falls through to "HTTP status: body", or just "HTTP status" when the
    /// body is blank.
    /// </summary>
    private static string ExtractRpcError(string statusCode, string body)
    {
        if (body.Contains("anonymous_provider_disabled", StringComparison.OrdinalIgnoreCase))
            return "Включите 'Allow anonymous sign-ins' в настройках Supabase Authentication.";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var msg))
                return msg.GetString() ?? body;
            if (doc.RootElement.TryGetProperty("msg", out var msg2))
                return msg2.GetString() ?? body;
            if (doc.RootElement.TryGetProperty("error_description", out var msg3))
                return msg3.GetString() ?? body;
        }
        catch
        {
            // не JSON — вернём интерпретацию по статусу
        }

        if (!string.IsNullOrWhiteSpace(body))
            return "HTTP " + statusCode + ": " + body;

        return "HTTP " + statusCode;
    }

    /// <summary>
    /// Shapes of the LAN server's wallet and submit responses, bound case-insensitively by the web
    /// JSON defaults.
    /// </summary>
    private record LocalWalletDto(int BalanceSeconds, int TotalEarnedSeconds, int TotalSpentSeconds);
    private record LocalSubmitDto(string Status, int GrantedSeconds, int NewBalance);
}
