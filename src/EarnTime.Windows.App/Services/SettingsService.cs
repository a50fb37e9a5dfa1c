using EarnTime.Windows.App.Models;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Keeps AppSettingsData as settings.json in the EarnTime folder under ApplicationData, beside
/// ipc_token.dat. The file is read once, when the service is created; a missing or broken file
/// gives the defaults.
/// </summary>
public class SettingsService
{
    private readonly string _settingsPath;
    private readonly object _saveLock = new();

    public AppSettingsData Settings { get; private set; }

    public SettingsService()
    {
        _settingsPath = AppDataStore.GetPath("settings.json");
        Settings = AppDataStore.Load<AppSettingsData>(_settingsPath) ?? new AppSettingsData();
    }

    /// <summary>Makes the given data the current settings and writes it to disk.</summary>
    public void SaveSettings(AppSettingsData settings)
    {
        lock (_saveLock)
        {
            Settings = settings;
            AppDataStore.Save(_settingsPath, settings);
        }
    }
}
