namespace EarnTime.Windows.App.Models;

/// <summary>A program rule, keyed by process name with ".exe", such as code.exe.</summary>
public class AppRule
{
    public string ProcessName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public AppCategory Category { get; set; }
}

/// <summary>
/// A site rule, keyed by domain; it also covers the domain's subdomains. With Category
/// PendingReview it is a site waiting for the user's decision, not a rule.
/// </summary>
public class SiteRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Domain { get; set; } = "";
    public SiteCategory Category { get; set; }
    public string Source { get; set; } = "";
}
