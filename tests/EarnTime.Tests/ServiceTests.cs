/*
 * Unit tests for the app's local services, each run inside an AppDataSandbox so that a fresh
 * service instance can reread what an earlier one wrote, standing in for a restart. AppServices
 * bundles the program rules, site rules, tab server and tracking; its Tick takes a foreground
 * process name with optional idle seconds, and its Send posts a browser tab report.
 * BalanceSyncService is used here only for its local worked-seconds count.
 */
using EarnTime.Windows.App.Models;
using EarnTime.Windows.App.Services;

namespace EarnTime.Tests;

/// <summary>Settings, rules, the tracking tick, the break reminder and the presence check.</summary>
public class ServiceTests
{
    /// <summary>
    /// Writing unparsable JSON over the saved file must not throw: a new SettingsService falls back
    /// to the AppSettingsData initializers, so the asserted values are exactly those defaults.
    /// </summary>
    [Fact]
    public void SettingsSurviveARestartAndABrokenFileGivesDefaults()
    {
        using var sandbox = new AppDataSandbox();
        var settings = new SettingsService();
        var data = settings.Settings;
        data.Mode = SyncBackendMode.LocalServer;
        data.RateWork = 2;
        data.IdleThresholdSeconds = 120;
        settings.SaveSettings(data);

        // A new instance must read from disk; reusing settings.Settings would pass even if
        // SaveSettings wrote nothing.
        var restarted = new SettingsService().Settings;
        Assert.Equal(SyncBackendMode.LocalServer, restarted.Mode);
        Assert.Equal(2, restarted.RateWork);
        Assert.Equal(120, restarted.IdleThresholdSeconds);

        File.WriteAllText(sandbox.FilePath("settings.json"), "{ not json");
        var defaults = new SettingsService().Settings;
        Assert.Equal(SyncBackendMode.SupabaseCloud, defaults.Mode);
        Assert.Equal(3, defaults.RateWork);
        Assert.Equal(1, defaults.RateReward);
        Assert.Equal(60, defaults.IdleThresholdSeconds);
    }

    /// <summary>
    /// Process names match case-insensitively, so a differently cased name updates the one rule
    /// instead of adding a second. An empty display name is derived from the process name, so
    /// code.exe becomes Code.
    /// </summary>
    [Fact]
    public void ProgramRulesAreAddedChangedAndRemovedAcrossRestarts()
    {
        using var sandbox = new AppDataSandbox();
        var rules = new RulesService();
        int changes = 0;
        rules.OnRulesChanged += () => changes++;

        rules.AddOrUpdateRule("code.exe", "", AppCategory.Productive);
        Assert.Equal("Code", Assert.Single(rules.Rules).DisplayName);

        rules.AddOrUpdateRule("Code.exe", "VS Code", AppCategory.Entertainment);
        var reread = new RulesService();
        var rule = Assert.Single(reread.Rules);
        Assert.Equal("VS Code", rule.DisplayName);
        Assert.Equal(AppCategory.Entertainment, reread.GetCategory("CODE.EXE"));

        reread.RemoveRule(rule.ProcessName);
        Assert.Empty(new RulesService().Rules);
        Assert.Equal(AppCategory.Neutral, new RulesService().GetCategory("code.exe"));
        // The handler is attached only to the first instance, so the count of 2 comes from its two
        // AddOrUpdateRule calls; the removal through reread does not reach it.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void ParentDomainRuleCoversSubdomains()
    {
        using var sandbox = new AppDataSandbox();
        var siteRules = new SiteRulesService();
        // The www prefix and upper case are dropped, so the rule holds example.com and covers its
        // subdomains and the bare domain, but not notexample.com, which shares only a suffix.
        siteRules.AddOrUpdateRule("www.Example.com", SiteCategory.Productive, "test");

        Assert.Equal(SiteCategory.Productive, siteRules.GetCategory("docs.example.com"));
        Assert.Equal(SiteCategory.Productive, siteRules.GetCategory("EXAMPLE.COM"));
        Assert.Equal(SiteCategory.PendingReview, siteRules.GetCategory("notexample.com"));

        // An id read through a fresh instance removes the rule from the live one, so rule ids
        // survive a reload.
        siteRules.RemoveRule(Assert.Single(new SiteRulesService().Rules).Id);
        Assert.Equal(SiteCategory.PendingReview, siteRules.GetCategory("docs.example.com"));
    }

    [Fact]
    public void TickTakesTheProgramRule()
    {
        using var sandbox = new AppDataSandbox();
        using var tracker = new AppServices();
        tracker.Rules.AddOrUpdateRule("code.exe", "VS Code", AppCategory.Productive);

        var coding = tracker.Tick("Code.exe");
        Assert.Equal(AppCategory.Productive, coding.Category);
        Assert.Equal("VS Code", coding.DisplayName);
        Assert.Equal(AppCategory.Neutral, tracker.Tick("notepad.exe").Category);
        // The app's own window is reported with a prompt text in ProcessName, not as EarnTime.exe.
        Assert.StartsWith("Переключитесь", tracker.Tick("EarnTime.exe", ownWindow: true).ProcessName);
    }

    [Fact]
    public async Task BrowserTickTakesTheSiteRuleElseTheTabVerdict()
    {
        using var sandbox = new AppDataSandbox();
        using var tracker = new AppServices();
        // Chrome gets an Entertainment program rule, so the Productive result below shows that a
        // tab report takes precedence over the browser's own rule.
        tracker.Rules.AddOrUpdateRule("chrome.exe", "Chrome", AppCategory.Entertainment);

        await tracker.Send(new { domain = "docs.python.org", title = "Python tutorial" });
        var tab = tracker.Tick("chrome.exe");
        Assert.True(tab.IsBrowserTab);
        Assert.Equal("docs.python.org", tab.BrowserDomain);
        Assert.Equal("Python tutorial", tab.DisplayName);
        Assert.Equal(AppCategory.Productive, tab.Category);
        // Another program in front keeps its own rule.
        Assert.Equal(AppCategory.Neutral, tracker.Tick("notepad.exe").Category);

        // A rule on python.org covers docs.python.org and beats the classifier's Productive
        // verdict for the tab.
        tracker.SiteRules.AddOrUpdateRule("python.org", SiteCategory.Entertainment, "dashboard");
        Assert.Equal(AppCategory.Entertainment, tracker.Tick("chrome.exe").Category);

        await tracker.Send(new { domain = "unknown.example", title = "Home" });
        // An undecided site maps to Neutral in the tick, and a private tab maps to Ignore.
        Assert.Equal(AppCategory.Neutral, tracker.Tick("chrome.exe").Category);

        await tracker.Send(new { domain = "bank.example", title = "Bank", isPrivate = true });
        Assert.Equal(AppCategory.Ignore, tracker.Tick("chrome.exe").Category);
    }

    /// <summary>
    /// Idle, the app pause and the presence pause each yield a tick that ProcessActivitySecond does
    /// not count as worked.
    /// </summary>
    [Fact]
    public async Task IdleAndBothPausesStopCrediting()
    {
        using var sandbox = new AppDataSandbox();
        using var tracker = new AppServices();
        tracker.Rules.AddOrUpdateRule("code.exe", "", AppCategory.Productive);
        tracker.Tracking.IdleThresholdSeconds = 60;
        var sync = new BalanceSyncService(new SettingsService());

        // Idle seconds equal to the threshold, 60 of 60, already count as idle.
        var idle = tracker.Tick("code.exe", idleSeconds: 60);
        Assert.True(idle.IsIdlePaused);
        await sync.ProcessActivitySecond(idle);

        tracker.Tracking.IsPaused = true;
        var paused = tracker.Tick("code.exe");
        Assert.True(paused.IsAppPaused);
        await sync.ProcessActivitySecond(paused);
        tracker.Tracking.IsPaused = false;

        tracker.Tracking.SetPresencePaused(true, "Нет ответа на проверку");
        var presencePaused = tracker.Tick("code.exe");
        Assert.Equal("Нет ответа на проверку", presencePaused.IdleStatusText);
        await sync.ProcessActivitySecond(presencePaused);
        Assert.Equal(0, sync.TotalWorkedTodaySeconds);

        tracker.Tracking.SetPresencePaused(false);
        // 59 idle seconds stay under the 60 threshold, so this tick is the only worked second.
        await sync.ProcessActivitySecond(tracker.Tick("code.exe", idleSeconds: 59));
        Assert.Equal(1, sync.TotalWorkedTodaySeconds);
    }

    [Fact]
    public void BreakReminderNoticesAt2700And3300AndResetsAfterRest()
    {
        var reminder = new BreakReminderService();
        var notices = new List<int>();
        for (int second = 1; second <= 3300; second++)
            if (reminder.ProcessSecond(isWorking: true)) notices.Add(second);
        // The first notice comes at 2700 working seconds and the next one 600 seconds later, at
        // 3300.
        Assert.Equal([2700, 3300], notices);

        // A working second breaks the rest; only 300 unbroken seconds reset the streak.
        for (int i = 0; i < 299; i++) reminder.ProcessSecond(isWorking: false);
        // Rest seconds do not subtract from the streak: after 299 of them, one working second
        // takes it from 3300 to 3301.
        reminder.ProcessSecond(isWorking: true);
        Assert.Equal(3301, reminder.CurrentWorkSeconds);
        for (int i = 0; i < 300; i++) reminder.ProcessSecond(isWorking: false);
        Assert.Equal(0, reminder.CurrentWorkSeconds);
        Assert.False(reminder.ProcessSecond(isWorking: true));
    }

    /// <summary>
    /// A playing video with captions stretches the idle threshold and, after 600 to 900 seconds,
    /// brings a challenge whose answer has to come from the captions.
    /// </summary>
    [Fact]
    public async Task PassiveVideoStretchesIdleAndBringsAPresenceChallenge()
    {
        using var sandbox = new AppDataSandbox();
        using var tracker = new AppServices();
        object Report(bool playing, string caption) => new
        {
            domain = "youtube.com", title = "Python tutorial for beginners", isVideo = true, videoId = "v1",
            videoPlaying = playing, captionSnippet = caption
        };
        await tracker.Send(Report(false, "Today we study recursion and recursion again"));
        Assert.False(tracker.Tick("chrome.exe", idleSeconds: 5).IsPassiveVideo);
        await tracker.Send(Report(true, "Recursion calls itself until the base case"));

        // With the video playing, 600 idle seconds are not idle: the effective threshold is
        // stretched above 1200.
        var watching = tracker.Tick("chrome.exe", idleSeconds: 600);
        Assert.True(watching.IsPassiveVideo);
        Assert.True(watching.EffectiveIdleThresholdSeconds > 1200);
        Assert.False(watching.IsIdlePaused);

        var presence = new PresenceCheckService();
        var captions = tracker.TabServer.GetRecentVideoCaptions();
        PresenceChallenge? challenge = null;
        int second = 0;
        while (challenge == null && second < 900)
        {
            second++;
            challenge = presence.ProcessSecond(watching, captions);
        }

        Assert.NotNull(challenge);
        Assert.InRange(second, 600, 900);
        string spoken = string.Join(" ", captions).ToLowerInvariant();
        // The correct option must occur in the spoken captions and every wrong option must not, so
        // answering needs the video's words.
        Assert.Contains(challenge.Options[challenge.CorrectIndex].ToLowerInvariant(), spoken);
        Assert.All(challenge.Options.Where((_, i) => i != challenge.CorrectIndex),
            wrong => Assert.DoesNotContain(wrong.ToLowerInvariant(), spoken));
        // No second prompt while this one is open.
        Assert.Null(presence.ProcessSecond(watching, captions));
    }
}
