using System.Diagnostics;
using System.Net.Http;

namespace EarnTime.Windows.App.Services;

/// <summary>
/// Starts the local (LAN) server program from the app's folder when nothing answers at the
/// settings' LocalServerUrl, and ends it again on exit, but only a process this app started.
/// </summary>
public static class ServerLauncherService
{
    private const string ServerProgramName = "EarnTime.Server";
    private static readonly object Lock = new();
    private static Process? _ownedServer;

    public static void EnsureServerRunning()
    {
        string url = new SettingsService().Settings.LocalServerUrl;
        lock (Lock)
        {
            if (IsAnswering(url)) return;

            string program = Path.Combine(AppContext.BaseDirectory,
                ServerProgramName + (OperatingSystem.IsWindows() ? ".exe" : ""));
            if (!File.Exists(program)) return;

            try
            {
                _ownedServer = Process.Start(new ProcessStartInfo(program, [url])
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch
            {
                return;
            }

            // Give the new server up to three seconds to answer, so the first sync finds it.
            for (int i = 0; i < 30 && !IsAnswering(url); i++)
                Thread.Sleep(100);
        }
    }

    public static void StopServerIfOwned()
    {
        lock (Lock)
        {
            try
            {
                if (_ownedServer is { HasExited: false })
                    _ownedServer.Kill(entireProcessTree: true);
            }
            catch
            {
                // процесс уже завершился
            }
            _ownedServer?.Dispose();
            _ownedServer = null;
        }
    }

    private static bool IsAnswering(string url)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
            using var response = client.Send(new HttpRequestMessage(HttpMethod.Get, url.TrimEnd('/') + "/api/wallet"));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
