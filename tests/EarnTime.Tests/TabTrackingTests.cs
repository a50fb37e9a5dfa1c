/*
 * Tests of the browser path end to end. The native host process is fed messages as a browser would
 * send them, and the in-process AppServices answers over its HTTP transport or, failing that, a
 * named pipe, both guarded by a token kept on disk. Replies carry the category from the classifier
 * or the site rules. With a balance provider attached, they also carry fields that tell the
 * extension what to block.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EarnTime.Windows.App.Models;
using EarnTime.Windows.App.Services;

namespace EarnTime.Tests;

/// <summary>The browser's path: native host, tab server, classifier and site rules.</summary>
public class TabTrackingTests
{
    /// <summary>
    /// Starts the native host as the browser does, writes length-prefixed messages, reads the replies.
    /// </summary>
    private static List<JsonElement> RunNativeHost(string appDataRoot, params object[] messages)
    {
        // Each message is framed the way a browser frames native messages, a 4-byte length in
        // native byte order followed by UTF-8 JSON, and replies use the same framing.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EarnTime.NativeHost"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // On Unix this points the host's application-data folder at the sandbox, so it finds the
        // token the in-process app keeps there.
        start.Environment["XDG_CONFIG_HOME"] = appDataRoot;
        using var host = Process.Start(start)!;

        var stdin = host.StandardInput.BaseStream;
        foreach (var message in messages)
        {
            byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
            stdin.Write(BitConverter.GetBytes(payload.Length));
            stdin.Write(payload);
        }
        stdin.Flush();
        // Closing stdin ends the host's input, so it exits after answering everything written.
        host.StandardInput.Close();

        var replies = new List<JsonElement>();
        var stdout = host.StandardOutput.BaseStream;
        var lengthBytes = new byte[4];
        // Reading stops at the end of the output, when fewer than four length bytes arrive; all
        // output is drained before WaitForExit, so a full pipe cannot stall the host.
        while (stdout.ReadAtLeast(lengthBytes, 4, throwOnEndOfStream: false) == 4)
        {
            var payload = new byte[BitConverter.ToInt32(lengthBytes)];
            stdout.ReadExactly(payload);
            replies.Add(JsonDocument.Parse(payload).RootElement.Clone());
        }
        host.WaitForExit();
        return replies;
    }

    [Fact]
    public void NativeHostForwardsTabReportsAndOverridesToTheApp()
    {
        using var sandbox = new AppDataSandbox();
        using var app = new AppServices();

        var replies = RunNativeHost(sandbox.Root,
            new { type = "ACTIVE_TAB", domain = "www.youtube.com", title = "Python tutorial for beginners", isVideo = true, videoId = "tut1" },
            new { type = "ACTIVE_TAB", domain = "youtube.com", title = "Minecraft gameplay #12", isVideo = true, videoId = "game1" },
            new { type = "SET_OVERRIDE", domain = "youtube.com", videoId = "game1", category = "Productive", title = "Minecraft gameplay #12" },
            new { type = "ACTIVE_TAB", domain = "youtube.com", title = "Minecraft gameplay #12", isVideo = true, videoId = "game1" },
            new { type = "ACTIVE_TAB", domain = "secret.example", title = "Bank", isPrivate = true });

        // There is one reply per message, the override included.
        Assert.Equal(5, replies.Count);
        Assert.Equal("Productive", replies[0].GetProperty("category").GetString());
        Assert.Equal("youtube.com", replies[0].GetProperty("domain").GetString());
        Assert.Equal("Entertainment", replies[1].GetProperty("category").GetString());
        // After the override marks game1 Productive, the same gameplay video reports Productive
        // instead of Entertainment.
        Assert.Equal("Productive", replies[2].GetProperty("category").GetString());
        Assert.Equal("Productive", replies[3].GetProperty("category").GetString());
        Assert.Equal("Ignore", replies[4].GetProperty("category").GetString());
        Assert.Equal("private", replies[4].GetProperty("domain").GetString());
        // A private tab's real domain reaches neither the reply nor the app's current tab; both
        // hold private.
        Assert.Equal("private", app.TabServer.CurrentTab!.Domain);
    }

    [Fact]
    public void NativeHostFallsBackToThePipeWhenHttpIsDown()
    {
        using var sandbox = new AppDataSandbox();
        // A listener that drops every connection holds the port: the app's HTTP transport can't start
        // and the host's HTTP request fails at once.
        using var blocker = new TcpListener(IPAddress.Loopback, 49200);
        blocker.Start();
        _ = Task.Run(async () => { while (true) (await blocker.AcceptSocketAsync()).Close(); });
        // Setting waitForHttp to false lets AppServices start without its HTTP transport.
        using var app = new AppServices(waitForHttp: false);
        // Connecting a throwaway client waits up to 5 seconds for the pipe server to listen before
        // the host runs.
        using (var probe = new NamedPipeClientStream(".", "EarnTimeTabPipe", PipeDirection.InOut, PipeOptions.CurrentUserOnly)) probe.Connect(5000);

        var reply = RunNativeHost(sandbox.Root, new { domain = "docs.python.org", title = "Python tutorial" }).Single();

        // The category comes back over the pipe, just as it does over HTTP.
        Assert.Equal("Productive", reply.GetProperty("category").GetString());
        Assert.Equal("docs.python.org", reply.GetProperty("domain").GetString());
    }

    [Fact]
    public void NativeHostAnswersAppOfflineAndWrapsPlainText()
    {
        using var sandbox = new AppDataSandbox();
        // With no AppServices ever started, the host answers app_offline.
        Assert.Equal("app_offline", RunNativeHost(sandbox.Root, new { domain = "a.example" }).Single().GetProperty("status").GetString());

        // The token stays on disk after the app exits: the host still finds nobody to talk to.
        new AppServices().Dispose();
        Assert.Equal("app_offline", RunNativeHost(sandbox.Root, new { domain = "a.example" }).Single().GetProperty("status").GetString());

        // An app that answers in plain text gets its reply wrapped in a JSON object.
        using var plainApp = new HttpListener();
        // This listener takes the app's tab URL and answers one request with the bare text
        // started.
        plainApp.Prefixes.Add(AppServices.TabUrl);
        plainApp.Start();
        _ = Task.Run(async () =>
        {
            var context = await plainApp.GetContextAsync();
            context.Response.OutputStream.Write("started"u8);
            context.Response.Close();
        });
        var wrapped = RunNativeHost(sandbox.Root, new { domain = "a.example" }).Single();
        Assert.Equal("ok", wrapped.GetProperty("status").GetString());
        // The wrapped text lands in category, with status ok.
        Assert.Equal("started", wrapped.GetProperty("category").GetString());
    }

    [Fact]
    public async Task TransportsRefuseBadRequests()
    {
        using var sandbox = new AppDataSandbox();
        using var app = new AppServices();
        using var client = new HttpClient();

        // Each call starts from a valid POST that carries the app's token, applies one change and
        // returns the status code.
        HttpStatusCode Post(Action<HttpRequestMessage> change, string body = "{\"domain\":\"a.example\"}")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, AppServices.TabUrl) { Content = new StringContent(body) };
            request.Headers.Add("X-EarnTime-Token", app.Token);
            change(request);
            return client.Send(request).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, Post(_ => { }));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, Post(r => r.Method = HttpMethod.Get));
        // A changed Host header, or any foreign Origin, is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, Post(r => r.Headers.Host = "127.0.0.1"));
        Assert.Equal(HttpStatusCode.Forbidden, Post(r => r.Headers.Add("Origin", "https://evil.example")));
        // Swapping the header value for another token gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, Post(r =>
        {
            r.Headers.Remove("X-EarnTime-Token");
            r.Headers.Add("X-EarnTime-Token", new string('0', 64));
        }));
        // A body one byte over 16 KiB, 16385 bytes, gives 413.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, Post(_ => { }, new string(' ', 16 * 1024 + 1)));

        using var pipe = new NamedPipeClientStream(".", "EarnTimeTabPipe", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(2000);
        // The server answers the token line and closes the pipe, so the writer is left undisposed.
        var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        // The pipe's first line carries the token after the EARNTIME-TOKEN: prefix, and a rejected
        // token gets a single JSON status line back.
        await writer.WriteLineAsync("EARNTIME-TOKEN:" + new string('0', 64));
        Assert.Equal("{\"status\":\"unauthorized\"}", await reader.ReadLineAsync());
    }

    [Fact]
    public async Task UndecidedSiteBecomesPendingOnceAndARuleWhenResolved()
    {
        using var sandbox = new AppDataSandbox();
        using var app = new AppServices();
        int changes = 0;
        app.SiteRules.OnRulesChanged += () => changes++;

        var first = await app.Send(new { domain = "www.new-site.example", title = "Home" });
        await app.Send(new { domain = "new-site.example", title = "Home" });

        Assert.Equal("PendingReview", first.GetProperty("category").GetString());
        Assert.Equal("Новый сайт (подтвердите категорию)", first.GetProperty("reason").GetString());
        var pending = Assert.Single(app.SiteRules.PendingReview);
        Assert.Equal("new-site.example", pending.Domain);
        Assert.Empty(app.SiteRules.Rules);
        // Only the pending entry raised OnRulesChanged; no rule exists yet.
        Assert.Equal(1, changes);

        // Resolving moves the entry into the rules with the chosen category; the next report then
        // takes that category, and a fresh instance reads the rule from disk.
        app.SiteRules.ResolvePending(pending.Id, SiteCategory.Entertainment);

        Assert.Empty(app.SiteRules.PendingReview);
        Assert.Equal(SiteCategory.Entertainment, Assert.Single(app.SiteRules.Rules).Category);
        Assert.Equal("Entertainment", (await app.Send(new { domain = "new-site.example", title = "Home" })).GetProperty("category").GetString());
        Assert.Single(new SiteRulesService().Rules);
    }

    [Fact]
    public async Task ClassifierLetsOverridesWinAndKeepsOneDecisionPerPage()
    {
        using var sandbox = new AppDataSandbox();
        var classifier = new AiClassifierService(new SettingsService());
        var none = new PageSignals();

        // An override beats the score, and a new instance (a restart) still has it.
        classifier.SetUserOverride("youtube:v1", "Rust tutorial", SiteCategory.Entertainment, "test");
        // Overrides are keyed as a prefix, a colon and the video or chat id, and a new classifier
        // reads them back from disk.
        var restarted = new AiClassifierService(new SettingsService());
        Assert.Equal(SiteCategory.Entertainment, (await restarted.ClassifyActivityAsync("youtube.com", "Rust tutorial", "v1", none)).Category);
        // An AI chat is overridden per chat, not per domain.
        classifier.SetUserOverride("claude.ai:c1", "", SiteCategory.Entertainment, "test");
        // Chat c2 has no override, so its code and title decide it as Productive despite c1's
        // Entertainment override.
        var code = new PageSignals { ChatId = "c2", ChatHasCode = true, ChatTitle = "Python debugging" };
        Assert.Equal(SiteCategory.Productive, (await classifier.ClassifyActivityAsync("claude.ai", "Claude", null, code)).Category);

        // The first clear decision for a page holds, whatever a later report of it carries.
        var page = new PageSignals { PathHint = "/post/1?ref=feed" };
        // The two reports differ only after ? and #, and the second brings an entertainment-like
        // heading, yet the first result comes back unchanged.
        var decided = await classifier.ClassifyActivityAsync("blog.example", "Docker tutorial", null, page);
        var again = await classifier.ClassifyActivityAsync("blog.example", "Docker tutorial", null,
            new PageSignals { PathHint = "/post/1#comments", Heading = "Funny meme prank compilation" });
        Assert.Equal(SiteCategory.Productive, decided.Category);
        Assert.StartsWith("Полезное: «", decided.Reason);
        Assert.Equal(decided, again);

        // No clear side: a site stays undecided, a YouTube video counts as entertainment.
        Assert.Equal(SiteCategory.PendingReview, (await classifier.ClassifyActivityAsync("plain.example", "Welcome", null, none)).Category);
        // Neither side wins for plain.example, which stays PendingReview; the same undecided
        // signals on a YouTube video fall to Entertainment.
        Assert.Equal(SiteCategory.Entertainment, (await classifier.ClassifyActivityAsync("youtube.com", "Welcome", "v2", none)).Category);
    }

    [Fact]
    public async Task RepliesCarryBlockFieldsAtZeroBalance()
    {
        using var sandbox = new AppDataSandbox();
        using var app = new AppServices();
        int balance = 0;
        // The provider closure reads the local balance, so setting it later changes what the
        // replies see.
        app.TabServer.AttachBalanceProvider(() => balance);
        app.SiteRules.AddOrUpdateRule("games.example", SiteCategory.Entertainment, "test");

        var site = await app.Send(new { domain = "games.example", title = "Lobby" });
        var video = await app.Send(new { domain = "youtube.com", title = "Minecraft gameplay", isVideo = true, videoId = "g1" });
        var feed = await app.Send(new { domain = "youtube.com", title = "Minecraft gameplay highlights" });
        var lesson = await app.Send(new { domain = "youtube.com", title = "Algebra lesson", isVideo = true, videoId = "l1" });

        // At zero balance an entertainment site is blocked outright, while YouTube is handled
        // through ytBlockMode instead of shouldBlock.
        Assert.True(site.GetProperty("shouldBlock").GetBoolean());
        Assert.Equal("none", site.GetProperty("ytBlockMode").GetString());
        Assert.False(video.GetProperty("shouldBlock").GetBoolean());
        // An entertainment video blocks the player and the feed; a gameplay report without a
        // videoId gets feed_only; a productive video blocks nothing.
        Assert.Equal("player_and_feed", video.GetProperty("ytBlockMode").GetString());
        Assert.Equal("feed_only", feed.GetProperty("ytBlockMode").GetString());
        Assert.Equal("none", lesson.GetProperty("ytBlockMode").GetString());

        balance = 30;
        // With 30 seconds of balance, the same site is no longer blocked.
        Assert.False((await app.Send(new { domain = "games.example", title = "Lobby" })).GetProperty("shouldBlock").GetBoolean());
    }
}
