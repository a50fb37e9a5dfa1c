namespace EarnTime.Windows.App.Models;

/// <summary>
/// The browser tab last reported to TabTrackingServer. AiCategory holds a SiteCategory name.
/// </summary>
public class BrowserTabInfo
{
    public string Domain { get; set; } = "";
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsPrivate { get; set; }
    public string AiCategory { get; set; } = nameof(SiteCategory.PendingReview);
    public string? AiReason { get; set; }

    public bool IsVideo { get; set; }
    public string? VideoId { get; set; }
    public bool IsTabVisible { get; set; } = true;
    public int ScrollY { get; set; }
    public int PageHeight { get; set; }
    public bool VideoPlaying { get; set; }
    public bool VideoMuted { get; set; }
    public bool VideoHasCaptions { get; set; }
    /// <summary>-1 when unknown.</summary>
    public int VideoCurrentTime { get; set; } = -1;
    public string CaptionSnippet { get; set; } = "";

    /// <summary>UTC time of the report.</summary>
    public DateTime LastSeen { get; set; }
}
