using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// JSON files in the EarnTime folder under ApplicationData, the folder that also holds
/// ipc_token.dat and pending_activity.json. Enums are written by name.
/// </summary>
internal static class AppDataStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Creates the folder when it is missing and returns the file's full path.</summary>
    public static string GetPath(string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EarnTime");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }

    /// <summary>A missing or broken file gives null, so the caller falls back to its defaults.</summary>
    public static T? Load<T>(string path) where T : class
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
        }
        catch
        {
            // битый файл не должен валить приложение
        }
        return null;
    }

    /// <summary>
    /// Writes through a temp file moved over the target, so a crash mid-write leaves the old file
    /// whole. Failures are silent: the data stays in memory until the next save.
    /// </summary>
    public static void Save<T>(string path, T value)
    {
        try
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8);
            File.Move(tmp, path, true);
        }
        catch
        {
            // silent: локальный файл не должен мешать основной работе
        }
    }
}
