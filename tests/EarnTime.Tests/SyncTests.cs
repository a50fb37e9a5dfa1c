/*
 * Integration tests that drive BalanceSyncService against a StandInServer playing the cloud or the
 * local server. Settings are saved to the sandbox first, so each service starts from disk as the
 * app does. Activity goes in one second at a time, and balances are read back through the service
 * or through a second account that makes raw HTTP calls.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EarnTime.Windows.App.Models;
using EarnTime.Windows.App.Services;

namespace EarnTime.Tests;

/// <summary>BalanceSyncService against the stand-in server, joined as MainWindow joins it.</summary>
public class SyncTests
{
    private static readonly ActivityInfo Productive = new() { Category = AppCategory.Productive, ProcessName = "code.exe" };
    private static readonly ActivityInfo Entertainment = new() { Category = AppCategory.Entertainment, ProcessName = "game.exe" };

    /// <summary>Points the saved settings at the server, then creates the service as MainWindow does.</summary>
    private static BalanceSyncService Connect(string url, SyncBackendMode mode = SyncBackendMode.SupabaseCloud)
    {
        // Saving first and then building from a fresh SettingsService makes the service read the
        // file, as at startup; both URLs point at the same server, so either mode reaches it.
        var settings = new SettingsService();
        var data = settings.Settings;
        data.Mode = mode;
        data.SupabaseUrl = url;
        data.SupabaseAnonKey = "test-anon-key";
        data.LocalServerUrl = url;
        settings.SaveSettings(data);
        return new BalanceSyncService(new SettingsService());
    }

    private static async Task Seconds(BalanceSyncService sync, ActivityInfo activity, int count)
    {
        // Seconds are awaited one by one, so any upload a second triggers finishes before the next
        // second starts.
        for (int i = 0; i < count; i++) await sync.ProcessActivitySecond(activity);
    }

    /// <summary>A phone, as plain HTTP calls to the cloud's sign-in and RPC.</summary>
    private sealed class Phone(string url)
    {
        /// <summary>
        /// Each Phone keeps its own client and token; the token is empty until SignUp, and Send
        /// adds the bearer header only after that.
        /// </summary>
        private readonly HttpClient _client = new();
        private string _token = "";
        public string UserId { get; private set; } = "";

        public async Task SignUp()
        {
            var session = await Send("auth/v1/signup", new { });
            _token = session.GetProperty("access_token").GetString()!;
            UserId = session.GetProperty("user").GetProperty("id").GetString()!;
        }

        public Task<JsonElement> Rpc(string name, object payload) => Send("rest/v1/rpc/" + name, payload);

        private async Task<JsonElement> Send(string path, object payload)
        {
            // Paths are appended to the base URL as they are, so the URL needs its trailing slash.
            var request = new HttpRequestMessage(HttpMethod.Post, url + path) { Content = JsonContent.Create(payload) };
            request.Headers.Add("apikey", "test-anon-key");
            if (_token != "") request.Headers.Add("Authorization", "Bearer " + _token);
            var response = await _client.SendAsync(request);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        }
    }

    [Fact]
    public async Task ProductiveSecondsEarnAndEntertainmentSpendsDownToZero()
    {
        using var sandbox = new AppDataSandbox();
        using var server = new StandInServer();
        var sync = Connect(server.Url);

        // Activity is uploaded in 15-second chunks: after 14 productive seconds the balance is
        // still 0, and the 15th second sends the chunk, which earns 5 at the default 3:1 rate.
        await Seconds(sync, Productive, 14);
        Assert.Equal(0, sync.ServerBalanceSeconds);
        await sync.ProcessActivitySecond(Productive);
        Assert.Equal(5, sync.ServerBalanceSeconds);
        Assert.Equal(15, sync.TotalWorkedTodaySeconds);

        await Seconds(sync, Entertainment, 7);
        await sync.RefreshBalanceAsync();
        Assert.True(sync.IsConnected);
        // Seven entertainment seconds against a balance of 5 leave 0, not -2, and they do not
        // reduce the earned total.
        Assert.Equal(0, sync.ServerBalanceSeconds);
        Assert.Equal(5, sync.TotalEarnedTodaySeconds);

        // A stored token that the server rejects before its expiry gives way to the refresh token.
        await Seconds(sync, Productive, 15);
        var stored = new SettingsService();
        // Only the access token is replaced; the saved refresh token stays, and the restarted
        // service is checked as connected only after its second refresh.
        stored.Settings.AuthAccessToken = "rejected";
        stored.SaveSettings(stored.Settings);
        var restarted = new BalanceSyncService(new SettingsService());
        await restarted.RefreshBalanceAsync();
        await restarted.RefreshBalanceAsync();
        Assert.True(restarted.IsConnected);
        Assert.Equal(5, restarted.ServerBalanceSeconds);
    }

    [Fact]
    public async Task ExchangeRateChangeIsWhatTheWalletReports()
    {
        using var sandbox = new AppDataSandbox();
        using var server = new StandInServer();
        var sync = Connect(server.Url);

        // The new rate is stored on the server. stale changes RateWork in memory only, and its
        // refresh overwrites it with the wallet's 1, so the same 15 seconds later earn 15.
        await sync.UpdateExchangeRateAsync(1, 1);
        // A copy of the app that still holds the old rate takes the wallet's on its next refresh.
        var stale = new SettingsService();
        stale.Settings.RateWork = 3;
        await new BalanceSyncService(stale).RefreshBalanceAsync();
        Assert.Equal(1, stale.Settings.RateWork);

        await Seconds(sync, Productive, 15);
        Assert.Equal(15, sync.ServerBalanceSeconds);
    }

    [Fact]
    public async Task PairedDevicesShareOneBalanceUntilUnlinked()
    {
        using var sandbox = new AppDataSandbox();
        using var server = new StandInServer();
        var sync = Connect(server.Url);
        var phone = new Phone(server.Url);
        await phone.SignUp();

        var (created, own, _) = await sync.CreatePairingCodeAsync();
        Assert.True(created);
        // Codes are six digits in the form ddd-ddd and live for 600 seconds.
        Assert.Matches(@"^\d{3}-\d{3}$", own!.FormattedCode);
        Assert.Equal(600, own.TtlSeconds);

        string phoneCode = (await phone.Rpc("create_pairing_code", new { p_device_name = "Pixel", p_platform = "android" }))
            .GetProperty("formatted_code").GetString()!;
        // Of 000-000, 111-111 and 222-222, at most two can equal the phone's code and this
        // device's code, so First always finds a code that was never issued.
        string unknownCode = Enumerable.Range(0, 3).Select(i => $"{i}{i}{i}-{i}{i}{i}").First(c => c != phoneCode && c != own.FormattedCode);
        Assert.Equal((false, "Код не найден"), await sync.ClaimPairingCodeAsync(unknownCode));
        var (claimed, _) = await sync.ClaimPairingCodeAsync(phoneCode);
        Assert.True(claimed);
        Assert.Equal((false, "Код уже использован"), await sync.ClaimPairingCodeAsync(phoneCode));

        var (listed, devices, _) = await sync.GetPairedDevicesAsync();
        Assert.True(listed);
        Assert.Equal(2, devices.Count);
        // Both sides see the same two devices, and 15 productive seconds on this device show as 5
        // in the phone's wallet: paired devices share one balance.
        Assert.Equal(2, (await phone.Rpc("list_paired_devices", new { })).GetArrayLength());

        await Seconds(sync, Productive, 15);
        Assert.Equal(5, (await phone.Rpc("get_wallet", new { })).GetProperty("balance_seconds").GetInt32());

        var phoneDevice = devices.Single(d => !d.IsCurrent);
        Assert.Equal(phone.UserId, phoneDevice.UserId);
        Assert.Equal((true, null), await sync.UnlinkDeviceAsync(phoneDevice.UserId));
        Assert.Single((await sync.GetPairedDevicesAsync()).Devices);
        // After unlinking, the phone's wallet reads 0, so it no longer sees the shared balance.
        Assert.Equal(0, (await phone.Rpc("get_wallet", new { })).GetProperty("balance_seconds").GetInt32());
    }

    [Fact]
    public async Task OfflineChunksWaitOnDiskAndReachTheServerOnceItIsBack()
    {
        using var sandbox = new AppDataSandbox();
        // Nothing listens at this URL yet, so every upload fails.
        string url = StandInServer.FreeLoopbackUrl();
        var offline = Connect(url);

        await Seconds(offline, Productive, 15);
        Assert.False(offline.IsConnected);
        // The failed 15-second chunk is kept in pending_activity.json with its DurationSeconds.
        var waiting = JsonDocument.Parse(File.ReadAllText(sandbox.FilePath("pending_activity.json"))).RootElement;
        Assert.Equal(15, waiting[0].GetProperty("DurationSeconds").GetInt32());

        using var server = new StandInServer(url);
        var restarted = new BalanceSyncService(new SettingsService());
        await restarted.RefreshBalanceAsync();
        await restarted.RefreshBalanceAsync();
        Assert.True(restarted.IsConnected);
        Assert.Equal(5, restarted.ServerBalanceSeconds);
        Assert.Equal(0, JsonDocument.Parse(File.ReadAllText(sandbox.FilePath("pending_activity.json"))).RootElement.GetArrayLength());
    }

    [Fact]
    public async Task LocalServerModeStartsTheServerAndSyncsWithIt()
    {
        using var sandbox = new AppDataSandbox();
        string url = StandInServer.FreeLoopbackUrl();
        var sync = Connect(url, SyncBackendMode.LocalServer);

        // EnsureServerRunning starts a server that answers at the saved LocalServerUrl; the
        // finally block stops it even when an assertion fails.
        ServerLauncherService.EnsureServerRunning();
        try
        {
            await Seconds(sync, Productive, 15);
            await sync.RefreshBalanceAsync();
            Assert.True(sync.IsConnected);
            Assert.Equal("Онлайн · LAN", sync.StatusSummary);
            Assert.Equal(5, sync.ServerBalanceSeconds);
            Assert.Equal(5, sync.TotalEarnedTodaySeconds);
        }
        finally
        {
            ServerLauncherService.StopServerIfOwned();
        }
        await sync.RefreshBalanceAsync();
        // After StopServerIfOwned nothing answers, so a refresh reports disconnected.
        Assert.False(sync.IsConnected);

        // A server that already answers is used, and is not this app's to stop.
        using var running = new StandInServer(url);
        ServerLauncherService.EnsureServerRunning();
        ServerLauncherService.StopServerIfOwned();
        await sync.RefreshBalanceAsync();
        Assert.True(sync.IsConnected);
        Assert.Equal(0, sync.ServerBalanceSeconds);
    }
}
