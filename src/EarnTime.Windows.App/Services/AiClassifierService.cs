using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Classifies a browser page as Productive or Entertainment from the page's own signals, scored
/// with MultilingualKeywordBank. The user's overrides win; a page keeps the first clear decision
/// made for it, so two tabs or two reports of one page get the same answer.
/// </summary>
public class AiClassifierService
{
    /// <summary>How far one side's score must lead the other's to decide.</summary>
    private const int DecisiveLead = 2;

    private static readonly string[] AiChatDomains =
    [
        "chatgpt.com", "chat.openai.com", "claude.ai", "gemini.google.com",
        "copilot.microsoft.com", "perplexity.ai", "chat.deepseek.com", "poe.com"
    ];

    private readonly string _overridesPath;
    private readonly object _lock = new();
    /// <summary>User overrides: "youtube:&lt;videoId&gt;", "&lt;domain&gt;:&lt;chatId&gt;" or a domain.</summary>
    private readonly Dictionary<string, ContentDecision> _overrides;
    /// <summary>Clear decisions already made, by ContentDecision.Key.</summary>
    private readonly Dictionary<string, ContentDecision> _pageDecisions = new(StringComparer.Ordinal);

    /// <summary>Nothing in the settings changes the classification yet.</summary>
    public AiClassifierService(SettingsService settingsService)
    {
        _overridesPath = AppDataStore.GetPath("ai_overrides.json");
        _overrides = new Dictionary<string, ContentDecision>(
            AppDataStore.Load<Dictionary<string, ContentDecision>>(_overridesPath) ?? [],
            StringComparer.Ordinal);
    }

    /// <summary>The well-known AI assistant sites, whose chats are judged one by one.</summary>
    public static bool IsAiChatDomain(string domain) =>
        AiChatDomains.Any(d => DomainMatches(domain, d));

    /// <summary>True for the base domain itself and for any of its subdomains.</summary>
    public static bool DomainMatches(string domain, string baseDomain) =>
        domain.Equals(baseDomain, StringComparison.OrdinalIgnoreCase) ||
        domain.EndsWith("." + baseDomain, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stores the user's choice under its key and keeps it in ai_overrides.json, so it still holds
    /// after a restart.
    /// </summary>
    public void SetUserOverride(string key, string title, SiteCategory category, string source)
    {
        lock (_lock)
        {
            _overrides[key] = new ContentDecision
            {
                Key = key,
                Title = title,
                Category = category,
                Source = source,
                Reason = source
            };
            AppDataStore.Save(_overridesPath, _overrides);
        }
    }

    /// <summary>
    /// Override first, then the page's earlier decision, then the signals. A general site with no
    /// clear answer stays PendingReview; a YouTube video with none counts as Entertainment.
    /// </summary>
    public Task<(SiteCategory Category, string Reason, string Source)> ClassifyActivityAsync(
        string domain, string title, string? videoId, PageSignals signals)
    {
        bool isYoutubeVideo = DomainMatches(domain, "youtube.com") && !string.IsNullOrWhiteSpace(videoId);
        bool isAiChat = IsAiChatDomain(domain);
        string overrideKey = isYoutubeVideo
            ? "youtube:" + videoId
            : isAiChat && !string.IsNullOrWhiteSpace(signals.ChatId)
                ? $"{domain}:{signals.ChatId}"
                : domain;
        string pageKey = PageKey(domain, signals.PathHint, title);

        lock (_lock)
        {
            if (_overrides.TryGetValue(overrideKey, out var chosen))
                return Task.FromResult((chosen.Category, chosen.Reason, chosen.Source));
            if (_pageDecisions.TryGetValue(pageKey, out var earlier))
                return Task.FromResult((earlier.Category, earlier.Reason, earlier.Source));
        }

        var decision = Score(title, signals, isYoutubeVideo, isAiChat);
        decision.Key = pageKey;
        decision.Title = title;

        if (decision.Category == SiteCategory.PendingReview && isYoutubeVideo)
        {
            decision.Category = SiteCategory.Entertainment;
            decision.Reason = "Видео без признаков обучения";
        }

        if (decision.Category != SiteCategory.PendingReview)
        {
            lock (_lock)
            {
                // Another report of the same page may have decided first; its answer stands.
                if (!_pageDecisions.TryAdd(pageKey, decision))
                    decision = _pageDecisions[pageKey];
            }
        }

        return Task.FromResult((decision.Category, decision.Reason, decision.Source));
    }

    /// <summary>The page without query or fragment, plus its title.</summary>
    private static string PageKey(string domain, string pathHint, string title)
    {
        string path = pathHint.Split('?', '#')[0];
        return $"{domain}{path}|{title.Trim()}";
    }

    private static ContentDecision Score(string title, PageSignals signals, bool isYoutubeVideo, bool isAiChat)
    {
        int productive = 0, entertainment = 0;
        string? productiveWord = null, entertainmentWord = null;

        void Add(string text, int weight, int maxMatches)
        {
            var (p, e, pw, ew) = MultilingualKeywordBank.ScoreText(text, weight, weight, maxMatches);
            productive += p;
            entertainment += e;
            productiveWord ??= pw;
            entertainmentWord ??= ew;
        }

        Add(title, 3, 3);
        Add(signals.Heading, 2, 2);
        Add(signals.MetaDescription + " " + signals.MetaKeywords, 1, 3);
        Add(signals.OgType + " " + string.Join(" ", signals.SchemaTypes), 1, 2);
        Add(signals.PathHint.Replace('/', ' ').Replace('-', ' ').Replace('_', ' '), 1, 2);

        if (isYoutubeVideo)
        {
            Add(signals.YtGenre, 3, 1);
            Add(signals.YtChannel + " " + signals.YtTagsText, 1, 3);
            if (signals.YtHasGameCard)
            {
                entertainment += 3;
                entertainmentWord ??= "игровая карточка";
            }
        }

        if (isAiChat)
        {
            Add(signals.ChatTitle, 2, 2);
            Add(signals.ChatRecentText, 1, 3);
            if (signals.ChatHasCode)
            {
                productive += 2;
                productiveWord ??= "код в чате";
            }
        }

        if (productive - entertainment >= DecisiveLead)
            return new ContentDecision { Category = SiteCategory.Productive, Reason = $"Полезное: «{productiveWord}»" };
        if (entertainment - productive >= DecisiveLead)
            return new ContentDecision { Category = SiteCategory.Entertainment, Reason = $"Развлечение: «{entertainmentWord}»" };
        return new ContentDecision { Category = SiteCategory.PendingReview, Reason = "Нет явных признаков" };
    }
}
