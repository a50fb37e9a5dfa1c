using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Устойчивое УЧЕБНОЕ решение по странице (вкладке).
/// Если несколько вкладок ведут на одну и ту же страницу, они получают
/// одно и то же решение.
/// </summary>
public class ContentDecision
{
    /// <summary>Ключ стабильной страницы: url без query/fragment + заголовок.</summary>
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// A new decision starts as PendingReview until Category is set.
    /// </summary>
    public SiteCategory Category { get; set; } = SiteCategory.PendingReview;
    public string Source { get; set; } = "Авто-правило";
    public string Reason { get; set; } = "";
    /// <summary>
    /// Stamped in UTC when the object is constructed, so compare it only with UTC times.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
