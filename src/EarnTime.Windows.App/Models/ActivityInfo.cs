namespace EarnTime.Windows.App.Models;

/// <summary>
/// One second of tracked activity as TrackingService sees it: what is in front, how it is
/// categorised, and whether crediting is held back by idle, lock, pause or the presence check.
/// </summary>
public class ActivityInfo
{
    public string ProcessName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public AppCategory Category { get; set; } = AppCategory.Neutral;

    public bool IsBrowserTab { get; set; }
    public string BrowserDomain { get; set; } = "";

    public int IdleSeconds { get; set; }
    /// <summary>The idle limit that applied to this second; longer during passive video or reading.</summary>
    public int EffectiveIdleThresholdSeconds { get; set; }
    public bool IsIdlePaused { get; set; }
    public bool IsLocked { get; set; }
    public bool IsAppPaused { get; set; }
    /// <summary>Short Russian text for the dashboard that states the current state.</summary>
    public string IdleStatusText { get; set; } = "";

    public bool IsPassiveVideo { get; set; }
    public bool IsPassiveReading { get; set; }
    /// <summary>Share of a productive second that is credited; BalanceSyncService clamps it to 0.1..1.</summary>
    public double WorkRateMultiplier { get; set; } = 1.0;
}
