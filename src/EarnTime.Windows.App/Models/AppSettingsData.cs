/*
 * Its initializers are the values a missing or unparsable settings file falls back to, as
 * ServiceTests checks after writing broken JSON. SettingsService saves and reloads the whole
 * object.
 */
using EarnTime.Windows.App.Services;

namespace EarnTime.Windows.App.Models;

/// <summary>
/// Everything SettingsService keeps in settings.json. SupabaseUrl and LocalServerUrl point the app
/// at its servers.
/// </summary>
public class AppSettingsData
{
    public SyncBackendMode Mode { get; set; } = SyncBackendMode.SupabaseCloud;
    public string LocalServerUrl { get; set; } = "http://localhost:5080/";
    public string SupabaseUrl { get; set; } = CloudDefaults.SupabaseUrl;
    public string SupabaseAnonKey { get; set; } = CloudDefaults.SupabaseAnonKey;

    public int IdleThresholdSeconds { get; set; } = 60;
    /// <summary>
    /// With the default 3:1 work-to-reward rate, 15 productive seconds earn 5 seconds of balance in
    /// the sync tests.
    /// </summary>
    public int RateWork { get; set; } = 3;
    public int RateReward { get; set; } = 1;
    public bool MinimizeToTray { get; set; } = true;
    public bool AutoStart { get; set; }

    public string AuthAccessToken { get; set; } = "";
    public string AuthRefreshToken { get; set; } = "";
    public string AuthUserId { get; set; } = "";
    public long AuthExpiresAtUnix { get; set; }
}
