using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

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
