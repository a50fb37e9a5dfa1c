using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Site rules, keyed by domain, and the sites waiting for the user's decision (entries with
/// Category PendingReview). A rule for example.com also covers docs.example.com; case and a
/// leading "www." are ignored. Kept in site_rules.json and read back when the service is created.
/// </summary>
public class SiteRulesService
{
    private readonly string _rulesPath;
    private readonly object _lock = new();
    private readonly List<SiteRule> _entries;

    /// <summary>Raised after every change, on the thread that made it (often the tab server's).</summary>
    public event Action? OnRulesChanged;

    public SiteRulesService()
    {
        _rulesPath = AppDataStore.GetPath("site_rules.json");
        _entries = AppDataStore.Load<List<SiteRule>>(_rulesPath) ?? [];
    }

    /// <summary>The decided rules; pending sites are not among them.</summary>
    public IReadOnlyList<SiteRule> Rules
    {
        get { lock (_lock) return _entries.Where(r => r.Category != SiteCategory.PendingReview).ToList(); }
    }

    /// <summary>The sites waiting for a decision.</summary>
    public IReadOnlyList<SiteRule> PendingReview
    {
        get { lock (_lock) return _entries.Where(r => r.Category == SiteCategory.PendingReview).ToList(); }
    }

    /// <summary>
    /// The category of the most specific rule that covers the domain, else PendingReview.
    /// </summary>
    public SiteCategory GetCategory(string domain)
    {
        var d = Normalize(domain);
        lock (_lock)
        {
            return _entries
                .Where(r => r.Category != SiteCategory.PendingReview && AiClassifierService.DomainMatches(d, r.Domain))
                .OrderByDescending(r => r.Domain.Length)
                .Select(r => r.Category)
                .FirstOrDefault(SiteCategory.PendingReview);
        }
    }

    /// <summary>
    /// Adds a rule or changes the one for that exact domain. With PendingReview the site is only
    /// put on the pending list, once, and an existing entry is left as it is.
    /// </summary>
    public void AddOrUpdateRule(string domain, SiteCategory category, string source)
    {
        var d = Normalize(domain);
        if (d.Length == 0) return;

        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(r => r.Domain == d);
            if (entry == null)
            {
                _entries.Add(new SiteRule { Domain = d, Category = category, Source = source });
            }
            else
            {
                if (category == SiteCategory.PendingReview) return;
                entry.Category = category;
                entry.Source = source;
            }
            AppDataStore.Save(_rulesPath, _entries);
        }
        OnRulesChanged?.Invoke();
    }

    public void RemoveRule(string id)
    {
        lock (_lock)
        {
            if (_entries.RemoveAll(r => r.Id == id) == 0) return;
            AppDataStore.Save(_rulesPath, _entries);
        }
        OnRulesChanged?.Invoke();
    }

    /// <summary>Turns a pending site into a rule with the chosen category (Ignore included).</summary>
    public void ResolvePending(string id, SiteCategory category)
    {
        lock (_lock)
        {
            var entry = _entries.FirstOrDefault(r => r.Id == id && r.Category == SiteCategory.PendingReview);
            if (entry == null) return;
            entry.Category = category;
            entry.Source = "Решение пользователя";
            AppDataStore.Save(_rulesPath, _entries);
        }
        OnRulesChanged?.Invoke();
    }

    private static string Normalize(string domain)
    {
        var d = domain.Trim().ToLowerInvariant();
        return d.StartsWith("www.", StringComparison.Ordinal) ? d[4..] : d;
    }
}
