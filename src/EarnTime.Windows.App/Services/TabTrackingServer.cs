using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// An instance is live as soon as it is constructed, because both listener loops start there;
/// Dispose is what stops them.
/// </summary>
public class TabTrackingServer : IDisposable
{
    private const string PipeName = "EarnTimeTabPipe";
    private const string HttpPrefix = "http://127.0.0.1:49200/tab/";
    /// <summary>
    /// The Host header must equal this exactly, so it has to stay in step with the authority in
    /// HttpPrefix.
    /// </summary>
    private const string ExpectedHost = "127.0.0.1:49200";
    private const string TokenHeaderName = "X-EarnTime-Token";
    /// <summary>
    /// A pipe client's first line is this prefix followed directly by the token, for example
    /// EARNTIME-TOKEN:ABC.
    /// </summary>
    private const string PipeTokenPrefix = "EARNTIME-TOKEN:";
    /// <summary>
    /// This limit applies to both transports, to the HTTP body bytes and to the UTF-8 byte count of
    /// the pipe payload line; 16 * 1024 is 16384 bytes.
    /// </summary>
    private const int MaxRequestBodyBytes = 16 * 1024;

    private readonly SiteRulesService _siteRulesService;
    private readonly AiClassifierService _aiClassifierService;
    /// <summary>
    /// Dispose cancels this source; its token ends the pipe loop, the HTTP loop's while condition,
    /// pipe line reads and HTTP body reads.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The token is fixed for the object's lifetime; both transports compare against it through
    /// IsValidToken.
    /// </summary>
    private readonly string _ipcToken;
    private HttpListener? _httpListener;

    public BrowserTabInfo? CurrentTab { get; private set; }
    public event Action<BrowserTabInfo>? OnTabChanged;

    /// <summary>
    /// This lock guards _recentVideoCaptions and _captionVideoId, which request tasks write while
    /// GetRecentVideoCaptions may read them.
    /// </summary>
    private readonly object _captionLock = new();
    private readonly List<string> _recentVideoCaptions = [];
    private string? _captionVideoId;
    /// <summary>
    /// This provider is optional. Without it, responses report balanceSeconds as -1, which never
    /// equals 0, so shouldBlock stays false and ytBlockMode stays none.
    /// </summary>
    private Func<int>? _balanceProvider;

    public void AttachBalanceProvider(Func<int> provider) => _balanceProvider = provider;

    public IReadOnlyList<string> GetRecentVideoCaptions()
    {
        lock (_captionLock)
        {
            // The list is copied under the lock, so callers can enumerate it while new snippets
            // are being added.
            return _recentVideoCaptions.ToList();
        }
    }

    public TabTrackingServer(SiteRulesService siteRulesService, AiClassifierService aiClassifierService)
    {
        _siteRulesService = siteRulesService;
        _aiClassifierService = aiClassifierService;
        // The token is loaded before the loops start because their handlers compare every request
        // against it.
        _ipcToken = LoadOrCreateIpcToken();
        _ = Task.Run(RunNamedPipeLoop);
        _ = Task.Run(RunHttpLoop);
    }

    /// <summary>
    /// The folder is created as a side effect, so callers can write the returned path straight
    /// away.
    /// </summary>
    public static string GetIpcTokenFilePath()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EarnTime");

        Directory.CreateDirectory(dir);

        return Path.Combine(dir, "ipc_token.dat");
    }

    private static string LoadOrCreateIpcToken()
    {
        string path = GetIpcTokenFilePath();

        try
        {
            if (File.Exists(path))
            {
                string token = File.ReadAllText(path, Encoding.UTF8).Trim();

                // A stored token is reused only if it is exactly 64 hex characters, the length
                // produced by hex-encoding 32 bytes. Anything else, or a read error swallowed
                // above, falls through to generating a new token.
                if (token.Length == 64 && token.All(Uri.IsHexDigit))
                {
                    return token;
                }
            }
        }
        catch
        {
        }

        // Convert.ToHexString produces uppercase hex. Token checks compare bytes, so case matters
        // and clients must send the token as stored.
        string next = Convert.ToHexString(
            RandomNumberGenerator.GetBytes(32));

        try
        {
            // The token is written to a temporary file and then moved over the target, so the
            // target is only ever replaced as a whole file. If saving fails, the new token is
            // still returned and used for this run.
            string tmp = path + ".tmp";

            File.WriteAllText(tmp, next, Encoding.UTF8);

            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
        }

        return next;
    }

    private bool IsValidToken(string? incoming)
    {
        if (string.IsNullOrEmpty(incoming))
        {
            return false;
        }

        byte[] expected = Encoding.UTF8.GetBytes(_ipcToken);

        // Surrounding whitespace on the incoming value is trimmed, so a value with a trailing
        // newline or space still matches.
        byte[] actual = Encoding.UTF8.GetBytes(incoming.Trim());

        // FixedTimeEquals does not stop at the first differing byte; the length test rejects
        // values of a different size before it runs.
        return expected.Length == actual.Length &&
               CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Reads the stream to its end in 4096-byte chunks and returns null once the total exceeds
    /// maxBytes. With the 16384 limit, a body of exactly 16384 bytes is accepted, while a fifth
    /// full chunk brings the total to 20480 and returns null.
    /// </summary>
    private static async Task<string?> ReadBoundedBodyAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        using MemoryStream ms = new();

        byte[] buffer = new byte[4096];

        int totalRead = 0;

        while (true)
        {
            int read = await stream.ReadAsync(buffer, ct);

            if (read == 0)
            {
                break;
            }

            totalRead += read;

            // The limit is checked before copying, so the memory stream never holds more than
            // maxBytes.
            if (totalRead > maxBytes)
            {
                return null;
            }

            ms.Write(buffer, 0, read);
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private async Task RunNamedPipeLoop()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Each pass creates a fresh server instance. MaxAllowedServerInstances lets
                // earlier clients still be served while this one waits, and CurrentUserOnly limits
                // connections to the same user account.
                pipe = new(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(_cts.Token);

                // The handler owns the pipe and disposes it, so the loop goes straight on to
                // create the next instance.
                _ = Task.Run(() => HandlePipeClientAsync(pipe, _cts.Token));
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch
            {
                pipe?.Dispose();
                // On any other failure the instance is discarded and the loop waits 100 ms before
                // retrying, so a lasting error does not spin the loop.
                await Task.Delay(100, _cts.Token);
            }
        }
    }

    /// <summary>
    /// This is a line protocol. The client sends a token line, then one JSON line, and gets exactly
    /// one reply line: unauthorized, invalid_payload, or the result of ProcessIncomingMessageAsync.
    /// </summary>
    private async Task HandlePipeClientAsync(
        NamedPipeServerStream pipe,
        CancellationToken ct)
    {
        using (pipe)
        {
            try
            {
                using CancellationTokenSource timeout =
                    CancellationTokenSource.CreateLinkedTokenSource(ct);

                // A single 5-second budget covers both line reads. A client that stalls is cut
                // off, and the empty catch below swallows the cancellation.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));

                using StreamReader reader = new(
                    pipe,
                    Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true,
                    bufferSize: -1,
                    leaveOpen: true);

                using StreamWriter writer = new(
                    pipe,
                    new UTF8Encoding(false),
                    bufferSize: -1,
                    leaveOpen: true)
                {
                    AutoFlush = true
                };

                string? tokenLine =
                    await reader.ReadLineAsync(timeout.Token);

                if (string.IsNullOrWhiteSpace(tokenLine) ||
                    !tokenLine.StartsWith(PipeTokenPrefix, StringComparison.Ordinal))
                {
                    await writer.WriteLineAsync(
                        "{\"status\":\"unauthorized\"}");

                    return;
                }

                string incoming =
                    tokenLine[PipeTokenPrefix.Length..];

                if (!IsValidToken(incoming))
                {
                    await writer.WriteLineAsync(
                        "{\"status\":\"unauthorized\"}");

                    return;
                }

                string? payload =
                    await reader.ReadLineAsync(timeout.Token);

                // A blank or missing second line, or one over 16384 UTF-8 bytes, is refused before
                // any JSON parsing.
                if (string.IsNullOrWhiteSpace(payload) ||
                    Encoding.UTF8.GetByteCount(payload) >
                    MaxRequestBodyBytes)
                {
                    await writer.WriteLineAsync(
                        "{\"status\":\"invalid_payload\"}");

                    return;
                }

                string response =
                    await ProcessIncomingMessageAsync(payload);

                await writer.WriteLineAsync(response);

                await writer.FlushAsync();
            }
            catch
            {
            }
        }
    }

    private async Task RunHttpLoop()
    {
        try
        {
            _httpListener = new HttpListener();

            _httpListener.Prefixes.Add(HttpPrefix);

            _httpListener.Start();

            while (!_cts.Token.IsCancellationRequested)
            {
                // GetContextAsync takes no cancellation token. The loop ends when Dispose stops
                // the listener, which makes this call throw into the catch blocks below.
                HttpListenerContext context =
                    await _httpListener.GetContextAsync();

                // Each request runs on its own task, so a slow client does not hold up accepting
                // the next one.
                _ = Task.Run(() =>
                    HandleHttpClientAsync(context, _cts.Token));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (HttpListenerException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks run in this order: method gives 405, Host gives 403, Origin or Referer gives 403,
    /// token gives 401, declared length gives 413, actual body size gives 413. Only a request that
    /// passes all of them reaches ProcessIncomingMessageAsync.
    /// </summary>
    private async Task HandleHttpClientAsync(
        HttpListenerContext context,
        CancellationToken ct)
    {
        try
        {
            if (!string.Equals(
                    context.Request.HttpMethod,
                    "POST",
                    StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 405;

                context.Response.Close();

                return;
            }

            if (!string.Equals(
                    context.Request.Headers["Host"],
                    ExpectedHost,
                    StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 403;

                context.Response.Close();

                return;
            }

            // Browsers add these headers to requests made from web pages, so only clients that
            // send neither header are served.
            if (!string.IsNullOrEmpty(
                    context.Request.Headers["Origin"]) ||
                !string.IsNullOrEmpty(
                    context.Request.Headers["Referer"]))
            {
                context.Response.StatusCode = 403;

                context.Response.Close();

                return;
            }

            string? token =
                context.Request.Headers[TokenHeaderName];

            if (!IsValidToken(token))
            {
                context.Response.StatusCode = 401;

                context.Response.Close();

                return;
            }

            // ContentLength64 is -1 when no length is declared. That case passes here and is
            // bounded by the read below instead.
            if (context.Request.ContentLength64 >
                MaxRequestBodyBytes)
            {
                context.Response.StatusCode = 413;

                context.Response.Close();

                return;
            }

            string? body =
                await ReadBoundedBodyAsync(
                    context.Request.InputStream,
                    MaxRequestBodyBytes,
                    ct);

            // Null means the body grew past the limit while it was being read.
            if (body == null)
            {
                context.Response.StatusCode = 413;

                context.Response.Close();

                return;
            }

            string response =
                await ProcessIncomingMessageAsync(body);

            byte[] buffer =
                Encoding.UTF8.GetBytes(response);

            context.Response.ContentType =
                "application/json; charset=utf-8";

            // The length is set before writing, so the response is sent with a fixed size rather
            // than chunked.
            context.Response.ContentLength64 =
                buffer.Length;

            await context.Response.OutputStream.WriteAsync(
                buffer,
                ct);

            context.Response.Close();
        }
        catch
        {
            // Abort drops the connection without a status code whenever any step above throws.
            context.Response.Abort();
        }
    }

    /// <summary>
    /// This handles both message kinds for either transport and always returns a JSON string.
    /// Errors, including malformed JSON, come back as status error instead of throwing.
    /// </summary>
    public async Task<string> ProcessIncomingMessageAsync(
        string messageJson)
    {
        try
        {
            using JsonDocument doc =
                JsonDocument.Parse(messageJson);

            JsonElement root = doc.RootElement;

            // When type is missing, the message is treated as ACTIVE_TAB. Any type other than
            // SET_OVERRIDE also follows the active-tab path below.
            string? type =
                root.TryGetProperty("type", out JsonElement t)
                    ? t.GetString()
                    : "ACTIVE_TAB";

            if (type == "SET_OVERRIDE")
            {
                string categoryValue =
                    root.TryGetProperty("category", out JsonElement cat)
                        ? cat.GetString() ?? ""
                        : "";

                string domain =
                    root.TryGetProperty("domain", out JsonElement dom)
                        ? dom.GetString() ?? ""
                        : "";

                string? videoId =
                    root.TryGetProperty("videoId", out JsonElement v)
                        ? v.GetString()
                        : null;

                string? chatId =
                    root.TryGetProperty("chatId", out JsonElement c)
                        ? c.GetString()
                        : null;

                string title =
                    root.TryGetProperty("title", out JsonElement ti)
                        ? ti.GetString() ?? ""
                        : "";

                string normalizedDomain =
                    domain.ToLowerInvariant()
                        .Replace("www.", "")
                        .Trim();

                // Only a case-insensitive Productive maps to Productive; any other value,
                // including an empty one, becomes Entertainment.
                SiteCategory selectedCategory =
                    categoryValue.Equals(
                        "Productive",
                        StringComparison.OrdinalIgnoreCase)
                        ? SiteCategory.Productive
                        : SiteCategory.Entertainment;

                // The override key depends on the page. A YouTube video is keyed
                // youtube:<videoId>, an AI chat is keyed <domain>:<chatId>, and anything else
                // falls to the domain-wide branch.
                if (normalizedDomain.Contains("youtube.com") &&
                    !string.IsNullOrWhiteSpace(videoId))
                {
                    _aiClassifierService.SetUserOverride(
                        $"youtube:{videoId}",
                        title,
                        selectedCategory,
                        "Выбрано пользователем в расширении");
                }
                else if (AiClassifierService.IsAiChatDomain(normalizedDomain) &&
                         !string.IsNullOrWhiteSpace(chatId))
                {
                    _aiClassifierService.SetUserOverride(
                        $"{normalizedDomain}:{chatId}",
                        title,
                        selectedCategory,
                        "Выбрано пользователем в расширении");
                }
                else
                {
                    // The domain-wide choice is saved both as a site rule and as a classifier
                    // override keyed by the bare domain.
                    _siteRulesService.AddOrUpdateRule(
                        normalizedDomain,
                        selectedCategory,
                        "Выбрано пользователем в расширении");

                    _aiClassifierService.SetUserOverride(
                        normalizedDomain,
                        title,
                        selectedCategory,
                        "Выбрано пользователем в расширении");
                }

                // The current tab is refreshed and reported only when it is on the same normalized
                // domain; here the event runs synchronously on this thread.
                if (CurrentTab != null && CurrentTab.Domain == normalizedDomain)
                {
                    CurrentTab.AiCategory =
                        selectedCategory.ToString();

                    CurrentTab.AiReason =
                        "Установлено пользователем";

                    OnTabChanged?.Invoke(CurrentTab);
                }

                int balance = _balanceProvider?.Invoke() ?? -1;
                bool overrideIsYouTube = AiClassifierService.DomainMatches(normalizedDomain, "youtube.com");
                // Blocking needs a non-YouTube Entertainment site and a balance of exactly 0.
                // YouTube is handled through ytBlockMode instead.
                bool overrideShouldBlock = !overrideIsYouTube &&
                                         selectedCategory == SiteCategory.Entertainment &&
                                         balance == 0;

                // On YouTube at zero balance, Entertainment gives player_and_feed when a videoId
                // was sent and feed_only otherwise; every other case gives none.
                string overrideYtBlockMode = !overrideIsYouTube || balance != 0
                    ? "none"
                    : !string.IsNullOrWhiteSpace(videoId) &&
                      selectedCategory == SiteCategory.Entertainment
                        ? "player_and_feed"
                        : selectedCategory == SiteCategory.Entertainment
                            ? "feed_only"
                            : "none";

                return JsonSerializer.Serialize(
                    new
                    {
                        status = "ok",
                        category = selectedCategory.ToString(),
                        reason = "Установлено вручную",
                        domain = normalizedDomain,
                        balanceSeconds = balance,
                        shouldBlock = overrideShouldBlock,
                        ytBlockMode = overrideYtBlockMode
                    });
            }

            string domainVal =
                root.TryGetProperty("domain", out JsonElement d)
                    ? d.GetString() ?? ""
                    : "";

            string url =
                root.TryGetProperty("url", out JsonElement u)
                    ? u.GetString() ?? ""
                    : "";

            string pageTitle =
                root.TryGetProperty("title", out JsonElement tt)
                    ? tt.GetString() ?? ""
                    : "";

            // GetBoolean throws if the property is not a JSON boolean. That exception lands in the
            // outer catch and produces an error reply.
            bool isPrivate =
                root.TryGetProperty("isPrivate", out JsonElement p) &&
                p.GetBoolean();

            bool isVideo =
                root.TryGetProperty("isVideo", out JsonElement iv) &&
                iv.GetBoolean();

            string? videoIdValue =
                root.TryGetProperty("videoId", out JsonElement vid)
                    ? vid.GetString()
                    : null;

            string normalizedTabDomain =
                domainVal.ToLowerInvariant()
                    .Replace("www.", "")
                    .Trim();

            // A private tab is replaced by a fixed placeholder with no real URL or title, and no
            // classification runs. Its reply has no balance or blocking fields.
            if (isPrivate)
            {
                BrowserTabInfo privTab =
                    new()
                    {
                        Domain = "private",
                        Url = "https://private/",
                        Title = "Конфиденциальный ресурс",
                        IsPrivate = true,
                        AiCategory = "Ignore",
                        AiReason = "Защищено Deny-list",
                        LastSeen = DateTime.UtcNow
                    };

                CurrentTab = privTab;

                OnTabChanged?.Invoke(privTab);

                return JsonSerializer.Serialize(
                    new
                    {
                        status = "ok",
                        category = "Ignore",
                        reason = "Защищено политикой приватности",
                        domain = "private"
                    });
            }

            // SchemaTypes keeps at most the first five non-blank strings and is empty when the
            // property is absent or not an array.
            PageSignals signals =
                new()
                {
                    PathHint =
                        root.TryGetProperty("pathHint", out JsonElement ph)
                            ? ph.GetString() ?? ""
                            : "",

                    ChatId =
                        root.TryGetProperty("chatId", out JsonElement ci)
                            ? ci.GetString() ?? ""
                            : "",

                    ChatTitle =
                        root.TryGetProperty("chatTitle", out JsonElement ctit)
                            ? ctit.GetString() ?? ""
                            : "",

                    ChatRecentText =
                        root.TryGetProperty("chatRecentText", out JsonElement ctxt)
                            ? ctxt.GetString() ?? ""
                            : "",

                    ChatHasCode =
                        root.TryGetProperty("chatHasCode", out JsonElement cHasCode) &&
                        cHasCode.GetBoolean(),

                    MetaDescription =
                        root.TryGetProperty("metaDescription", out JsonElement md)
                            ? md.GetString() ?? ""
                            : "",

                    MetaKeywords =
                        root.TryGetProperty("metaKeywords", out JsonElement mk)
                            ? mk.GetString() ?? ""
                            : "",

                    OgType =
                        root.TryGetProperty("ogType", out JsonElement og)
                            ? og.GetString() ?? ""
                            : "",

                    Heading =
                        root.TryGetProperty("heading", out JsonElement hd)
                            ? hd.GetString() ?? ""
                            : "",

                    SchemaTypes =
                        root.TryGetProperty("schemaTypes", out JsonElement st) &&
                        st.ValueKind == JsonValueKind.Array
                            ? st.EnumerateArray()
                                .Select(x => x.GetString() ?? "")
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .Take(5)
                                .ToArray()
                            : Array.Empty<string>(),

                    YtGenre =
                        root.TryGetProperty("ytGenre", out JsonElement yg)
                            ? yg.GetString() ?? ""
                            : "",

                    YtChannel =
                        root.TryGetProperty("ytChannel", out JsonElement yc)
                            ? yc.GetString() ?? ""
                            : ""
                };

            (SiteCategory category, string reason, _) =
                await _aiClassifierService.ClassifyActivityAsync(
                    normalizedTabDomain,
                    pageTitle,
                    videoIdValue,
                    signals);

            string? finalReason = reason;

            // Site rules are consulted for most domains. The exceptions are YouTube, AI chat
            // domains, and Reddit pages that have a path hint and already got a decided category
            // from the classifier. For the rest, a stored rule other than PendingReview overrides
            // the classifier.
            if (!normalizedTabDomain.Contains("youtube.com") &&
                !AiClassifierService.IsAiChatDomain(normalizedTabDomain) &&
                !(AiClassifierService.DomainMatches(normalizedTabDomain, "reddit.com") &&
                  !string.IsNullOrWhiteSpace(signals.PathHint) &&
                  category != SiteCategory.PendingReview))
            {
                SiteCategory manual =
                    _siteRulesService.GetCategory(normalizedTabDomain);

                if (manual != SiteCategory.PendingReview)
                {
                    category = manual;

                    finalReason = $"Правило для {normalizedTabDomain}";
                }
                else if (category != SiteCategory.PendingReview)
                {
                    finalReason = reason;
                }
                else
                {
                    // Neither a rule nor the classifier decided, so the site goes on the pending
                    // list once and the extension is asked to confirm the category.
                    category = SiteCategory.PendingReview;

                    _siteRulesService.AddOrUpdateRule(normalizedTabDomain, SiteCategory.PendingReview, "Ожидает решения");

                    finalReason = "Новый сайт (подтвердите категорию)";
                }
            }

            // Visibility defaults to true when the property is absent.
            bool isTabVisible =
                !root.TryGetProperty("isTabVisible", out JsonElement vis) ||
                vis.GetBoolean();

            // ScrollY and PageHeight default to 0, and videoCurrentTime below defaults to -1, when
            // the value is missing or does not fit an Int32.
            int scrollY =
                root.TryGetProperty("scrollY", out JsonElement scrEl) &&
                scrEl.TryGetInt32(out int scrVal)
                    ? scrVal
                    : 0;

            int pageHeight =
                root.TryGetProperty("pageHeight", out JsonElement phEl) &&
                phEl.TryGetInt32(out int phVal)
                    ? phVal
                    : 0;

            bool videoPlaying =
                root.TryGetProperty("videoPlaying", out JsonElement vpEl) &&
                vpEl.GetBoolean();

            bool videoMuted =
                root.TryGetProperty("videoMuted", out JsonElement vmEl) &&
                vmEl.GetBoolean();

            bool videoHasCaptions =
                root.TryGetProperty("videoHasCaptions", out JsonElement vcEl) &&
                vcEl.GetBoolean();

            int videoCurrentTime =
                root.TryGetProperty("videoCurrentTime", out JsonElement vctEl) &&
                vctEl.TryGetInt32(out int vctVal)
                    ? vctVal
                    : -1;

            string captionSnippet =
                root.TryGetProperty("captionSnippet", out JsonElement cspEl)
                    ? cspEl.GetString() ?? ""
                    : "";

            // The caption history follows a single video. A new videoId clears it. Trimmed
            // snippets shorter than 8 characters are ignored, a snippet equal to the last one
            // (ignoring case) is skipped, and at most 25 are kept, with the oldest dropped first.
            if (isVideo && !string.IsNullOrWhiteSpace(videoIdValue))
            {
                lock (_captionLock)
                {
                    if (!string.Equals(_captionVideoId, videoIdValue, StringComparison.Ordinal))
                    {
                        _captionVideoId = videoIdValue;
                        _recentVideoCaptions.Clear();
                    }

                    string cap = captionSnippet.Trim();
                    if (cap.Length >= 8)
                    {
                        if (_recentVideoCaptions.Count == 0 ||
                            !_recentVideoCaptions[^1].Equals(cap, StringComparison.OrdinalIgnoreCase))
                        {
                            _recentVideoCaptions.Add(cap);
                        }

                        if (_recentVideoCaptions.Count > 25)
                        {
                            _recentVideoCaptions.RemoveAt(0);
                        }
                    }
                }
            }

            BrowserTabInfo tabInfo =
                new()
                {
                    Domain = normalizedTabDomain,
                    Url = url,
                    Title = pageTitle,
                    IsPrivate = false,
                    IsVideo = isVideo,
                    VideoId = videoIdValue,
                    AiCategory = category.ToString(),
                    AiReason = finalReason,
                    IsTabVisible = isTabVisible,
                    ScrollY = scrollY,
                    PageHeight = pageHeight,
                    VideoPlaying = videoPlaying,
                    VideoMuted = videoMuted,
                    VideoHasCaptions = videoHasCaptions,
                    VideoCurrentTime = videoCurrentTime,
                    CaptionSnippet = captionSnippet,
                    LastSeen = DateTime.UtcNow
                };

            CurrentTab = tabInfo;

            // The event is raised on the thread pool, so subscribers do not delay the reply. This
            // differs from the synchronous call in the override path.
            _ = Task.Run(() => OnTabChanged?.Invoke(tabInfo));

            int balanceAfter = _balanceProvider?.Invoke() ?? -1;
            bool isYouTube = AiClassifierService.DomainMatches(normalizedTabDomain, "youtube.com");
            bool shouldBlock = !isYouTube &&
                             category == SiteCategory.Entertainment &&
                             balanceAfter == 0;

            // On YouTube at zero balance, an Entertainment video gives player_and_feed, a Neutral
            // page gives preview_only and other Entertainment pages give feed_only.
            string ytBlockMode = !isYouTube || balanceAfter != 0
                ? "none"
                : isVideo && category == SiteCategory.Entertainment
                    ? "player_and_feed"
                    : category == SiteCategory.Neutral
                        ? "preview_only"
                        : category == SiteCategory.Entertainment
                            ? "feed_only"
                            : "none";

            return JsonSerializer.Serialize(
                new
                {
                    status = "ok",
                    category = category.ToString(),
                    reason = finalReason,
                    domain = normalizedTabDomain,
                    title = pageTitle,
                    balanceSeconds = balanceAfter,
                    shouldBlock = shouldBlock,
                    ytBlockMode = ytBlockMode
                });
        }
        catch (Exception ex)
        {
            // The exception message becomes the reason, with the category reported as Unknown.
            return JsonSerializer.Serialize(
                new
                {
                    status = "error",
                    category = "Unknown",
                    reason = ex.Message
                });
        }
    }

    /// <summary>
    /// Cancelling first ends the pipe loop and pending reads. Stopping and closing the listener
    /// then ends the HTTP loop's pending GetContextAsync. Failures while shutting down are ignored.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();

        try
        {
            _httpListener?.Stop();
        }
        catch
        {
        }

        try
        {
            _httpListener?.Close();
        }
        catch
        {
        }

        _cts.Dispose();
    }
}
