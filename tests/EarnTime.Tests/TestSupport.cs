using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using EarnTime.Windows.App.Models;
using EarnTime.Windows.App.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EarnTime.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a fresh folder, so every service created
/// after it keeps its files there.
/// </summary>
public sealed class AppDataSandbox : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "earntime-tests", Guid.NewGuid().ToString("N"));

    public AppDataSandbox()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public string FilePath(string name) => Path.Combine(Root, "EarnTime", name);

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// The app's services, created and joined as MainWindow creates them (the tracking timer is not started).
/// It waits for the tab server's HTTP transport, which would otherwise start after a quick Dispose and keep the port.
/// </summary>
public sealed class AppServices : IDisposable
{
    public const string TabUrl = "http://127.0.0.1:49200/tab/";

    public readonly SettingsService Settings = new();
    public readonly RulesService Rules = new();
    public readonly SiteRulesService SiteRules = new();
    public readonly AiClassifierService Classifier;
    public readonly TabTrackingServer TabServer;
    public readonly TrackingService Tracking;

    public AppServices(bool waitForHttp = true)
    {
        Classifier = new AiClassifierService(Settings);
        TabServer = new TabTrackingServer(SiteRules, Classifier);
        Tracking = new TrackingService(Rules, SiteRules, TabServer);
        if (waitForHttp) WaitForHttp();
    }

    public string Token => File.ReadAllText(TabTrackingServer.GetIpcTokenFilePath()).Trim();

    /// <summary>A tab report or command, as the transports hand it to the tab server.</summary>
    public async Task<JsonElement> Send(object message) =>
        JsonDocument.Parse(await TabServer.ProcessIncomingMessageAsync(JsonSerializer.Serialize(message))).RootElement;

    /// <summary>One tick's decisions for the given foreground program.</summary>
    public ActivityInfo Tick(string processName, int idleSeconds = 0, bool ownWindow = false) =>
        Tracking.BuildActivity(new ForegroundSnapshot(processName, "", idleSeconds, false, ownWindow));

    /// <summary>
    /// Waits until the HTTP transport listens and answers (a tokenless request gets 401). No request is sent
    /// before the port listens: on Linux a connection that arrives while HttpListener starts stops it.
    /// </summary>
    private void WaitForHttp()
    {
        for (int i = 0; i < 50 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == 49200); i++)
            Thread.Sleep(100);
        Thread.Sleep(100);
        using var client = new HttpClient();
        if (client.PostAsync(TabUrl, new StringContent("{}")).Result.StatusCode != HttpStatusCode.Unauthorized)
            throw new InvalidOperationException("the tab server's HTTP transport did not start");
    }

    public void Dispose() => TabServer.Dispose();
}

/// <summary>Runs the stand-in server (stubs/EarnTime.Server) from the test's folder.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public StandInServer(string? url = null)
    {
        Url = url ?? FreeLoopbackUrl();
        _process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EarnTime.Server"), [Url])
        {
            RedirectStandardOutput = true
        })!;
        using var client = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                client.GetAsync(Url + "api/wallet").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("the stand-in server did not start");
    }

    public static string FreeLoopbackUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
