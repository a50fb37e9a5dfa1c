using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Program rules, keyed by process name with ".exe" (code.exe), matched without regard to case.
/// Kept in rules.json and read back when the service is created.
/// </summary>
public class RulesService
{
    private readonly string _rulesPath;
    private readonly object _lock = new();
    private readonly List<AppRule> _rules;

    /// <summary>Raised after every change, on the thread that made it.</summary>
    public event Action? OnRulesChanged;

    public RulesService()
    {
        _rulesPath = AppDataStore.GetPath("rules.json");
        _rules = AppDataStore.Load<List<AppRule>>(_rulesPath) ?? [];
    }

    /// <summary>A snapshot, safe to enumerate while rules change.</summary>
    public IReadOnlyList<AppRule> Rules
    {
        get { lock (_lock) return _rules.ToList(); }
    }

    /// <summary>The rule's category, or Neutral when the program has no rule.</summary>
    public AppCategory GetCategory(string processName)
    {
        lock (_lock) return Find(processName)?.Category ?? AppCategory.Neutral;
    }

    /// <summary>
    /// The rule's display name, else a readable name made from the process name: "code.exe"
    /// gives "Code".
    /// </summary>
    public string GetDisplayName(string processName)
    {
        lock (_lock)
        {
            var rule = Find(processName);
            if (rule != null && !string.IsNullOrWhiteSpace(rule.DisplayName))
                return rule.DisplayName;
        }

        var name = processName.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        return name.Length == 0 ? processName : char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>An empty display name is replaced by one made from the process name.</summary>
    public void AddOrUpdateRule(string processName, string displayName, AppCategory category)
    {
        processName = processName.Trim();
        if (processName.Length == 0) return;
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = GetDisplayName(processName);

        lock (_lock)
        {
            var rule = Find(processName);
            if (rule == null)
            {
                _rules.Add(new AppRule { ProcessName = processName, DisplayName = displayName, Category = category });
            }
            else
            {
                rule.DisplayName = displayName;
                rule.Category = category;
            }
            AppDataStore.Save(_rulesPath, _rules);
        }
        OnRulesChanged?.Invoke();
    }

    public void RemoveRule(string processName)
    {
        lock (_lock)
        {
            if (_rules.RemoveAll(r => r.ProcessName.Equals(processName.Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
                return;
            AppDataStore.Save(_rulesPath, _rules);
        }
        OnRulesChanged?.Invoke();
    }

    private AppRule? Find(string processName) =>
        _rules.FirstOrDefault(r => r.ProcessName.Equals(processName.Trim(), StringComparison.OrdinalIgnoreCase));
}
