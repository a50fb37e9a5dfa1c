using Microsoft.Win32;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Starts EarnTime with Windows through the current user's Run key. The command carries
/// --autostart, on which MainWindow starts hidden in the tray.
/// </summary>
public static class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EarnTime";

    public static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return key?.GetValue(ValueName) is string;
        }
        catch
        {
            return false;
        }
    }

    public static void SetAutoStart(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --autostart");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Реестр недоступен — настройка останется только в settings.json.
        }
    }
}
