/*
 * Runs the main dashboard window. The constructor builds the tracking, rule, browser-tab,
 * balance-sync, break-reminder, presence-check and tray services, then connects their events to UI
 * updates. Button clicks and keyboard shortcuts flow back into rule changes, pause toggles,
 * settings saves and device-pairing calls. Each activity tick goes through OnActivityTick, which
 * refreshes the dashboard and then hands the same tick to balance sync, the break reminder and the
 * presence check, in that order. The shared _isUpdatingUi flag is raised while code sets toggles
 * or settings controls, so their handlers don't treat those changes as user choices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using EarnTime.Windows.App.Helpers;
using EarnTime.Windows.App.Models;
using EarnTime.Windows.App.Services;

namespace EarnTime.Windows.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 entry point used once in OnSourceInitialized. The attribute value is passed by
    /// reference together with its byte size, and the returned HRESULT is not checked.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    /// <summary>
    /// These are the DWM attribute ids for window corner preference (33) and border color (34), and
    /// the corner value that requests rounded corners (2).
    /// </summary>
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwaBorderColor = 34;
    private const int DwmwcpRound = 2;

    /// <summary>
    /// All services are created once in the constructor and live until OnClosing. Their creation
    /// order matters because later services take earlier ones as constructor arguments.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly RulesService _rulesService;
    private readonly SiteRulesService _siteRulesService;
    private readonly AiClassifierService _aiClassifier;
    private readonly TabTrackingServer _tabServer;
    private readonly TrackingService _trackingService;
    private readonly BalanceSyncService _balanceSyncService;
    private readonly BreakReminderService _breakReminderService;
    private readonly PresenceCheckService _presenceCheckService;
    private readonly TrayManager _trayManager;
    /// <summary>
    /// Holds the presence prompt that is currently open, or null. ShowPresenceCheckWindow opens a
    /// new prompt only while this is null, and the window's Closed handler clears it.
    /// </summary>
    private PresenceCheckWindow? _activePresenceWindow;
    /// <summary>
    /// Polls the balance every 2000 ms. System.Timers.Timer raises Elapsed on a thread-pool thread,
    /// so any UI work that follows has to go through the Dispatcher, as OnBalanceUpdated does.
    /// </summary>
    private readonly System.Timers.Timer _balancePollTimer;

    /// <summary>
    /// The most recent tick, kept so SegActiveCategory_Click knows which process or tab the user is
    /// re-categorising. It stays null until the first tick arrives, and clicks before then are
    /// ignored.
    /// </summary>
    private ActivityInfo? _lastActivity;
    /// <summary>
    /// Re-entrancy guard. It is true while code itself sets checkboxes, toggles or the slider, and
    /// handlers check it to skip saving or rule changes.
    /// </summary>
    private bool _isUpdatingUi;
    /// <summary>
    /// Set only by PerformExplicitExit. It lets OnClosing tell a real exit apart from a close that
    /// should just hide the window to the tray.
    /// </summary>
    private bool _isExplicitExit;

    public MainWindow()
    {
        InitializeComponent();

        // Settings load first because the AI classifier and balance sync read them. The local
        // server process is started only when the saved mode is LocalServer.
        _settingsService = new SettingsService();
        if (_settingsService.Settings.Mode == SyncBackendMode.LocalServer)
        {
            ServerLauncherService.EnsureServerRunning();
        }

        _rulesService = new RulesService();
        _siteRulesService = new SiteRulesService();
        _aiClassifier = new AiClassifierService(_settingsService);
        // The tab server needs site rules and the classifier, and the tracking service in turn
        // consumes the tab server, so this order cannot be swapped.
        _tabServer = new TabTrackingServer(_siteRulesService, _aiClassifier);
        
        _trackingService = new TrackingService(_rulesService, _siteRulesService, _tabServer);
        _balanceSyncService = new BalanceSyncService(_settingsService);
        // The tab server asks for the balance through this callback. It receives the server
        // balance in seconds while balance sync is connected, and -1 otherwise.
        _tabServer.AttachBalanceProvider(() => _balanceSyncService.IsConnected ? _balanceSyncService.ServerBalanceSeconds : -1);
        _breakReminderService = new BreakReminderService();
        _presenceCheckService = new PresenceCheckService();

        // The tray gets PerformExplicitExit so that exiting from the tray bypasses the
        // minimize-to-tray check in OnClosing.
        _trayManager = new TrayManager(this, _trackingService, _balanceSyncService, PerformExplicitExit);
        _trayManager.OnPauseToggledFromTray += isPaused =>
        {
            // Pause changes made from the tray are marshalled onto the window's thread before the
            // pause label and dot are updated.
            Dispatcher.Invoke(() => UpdatePauseVisuals(isPaused));
        };

        // The UI is filled from settings and the current rules before the change events are
        // subscribed, so the lists start populated and then follow later edits.
        LoadSettingsIntoUI();
        UpdateRulesList();
        _rulesService.OnRulesChanged += UpdateRulesList;
        UpdateSiteRulesList();
        _siteRulesService.OnRulesChanged += UpdateSiteRulesList;

        _tabServer.OnTabChanged += OnTabChanged;
        _trackingService.OnActivityTick += OnActivityTick;
        _balanceSyncService.OnBalanceUpdated += OnBalanceUpdated;

        _balancePollTimer = new System.Timers.Timer(2000);
        // Each elapsed interval triggers a refresh. The timer does not wait for one refresh to
        // finish before the next interval fires.
        _balancePollTimer.Elapsed += async (s, e) => await _balanceSyncService.RefreshBalanceAsync();
        _balancePollTimer.Start();

        // Tracking starts only after every handler is attached, so the first tick already reaches
        // OnActivityTick.
        _trackingService.Start();

        _ = Task.Run(async () =>
        {
            // When EarnTime launches together with Windows, the server process may still be starting.
            // Give it a moment, then retry the balance.
            await Task.Delay(400);
            await _balanceSyncService.RefreshBalanceAsync();
            // A second attempt is made only if the first left balance sync disconnected. It starts
            // about 1.8 s after launch (400 + 1400 ms) plus the time the first refresh took.
            if (!_balanceSyncService.IsConnected)
            {
                await Task.Delay(1400);
                await _balanceSyncService.RefreshBalanceAsync();
            }
        });
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The native window handle exists only once the HwndSource is initialized, which is why
        // the DWM attributes are applied here and not in the constructor.
        base.OnSourceInitialized(e);

        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            int pref = DwmwcpRound;
            DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref pref, sizeof(int));

            // DWM expects the border color as a COLORREF packed into an int, so the value is
            // passed as a plain 32-bit integer.
            int borderColor = 0x002A2727;
            DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref borderColor, sizeof(int));
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The handler runs as a tunneling (preview) event, so shortcuts work even while a text box
        // has focus. Modifiers must equal exactly Control: Ctrl+Shift+P, for example, does not
        // match.
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.Control && e.Key == Key.P)
        {
            TogglePauseState();
            e.Handled = true;
            return;
        }

        if (modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.D1: case Key.NumPad1:
                    // Setting IsChecked only moves the navigation selection. TabChanged then reads
                    // these IsChecked states to show the matching view.
                    TabNavDashboard.IsChecked = true;
                    e.Handled = true;
                    break;
                case Key.D2: case Key.NumPad2:
                    TabNavRules.IsChecked = true;
                    e.Handled = true;
                    break;
                case Key.D3: case Key.NumPad3:
                    TabNavAiReview.IsChecked = true;
                    e.Handled = true;
                    break;
                case Key.D4: case Key.NumPad4:
                    TabNavSettings.IsChecked = true;
                    e.Handled = true;
                    break;
            }
        }
    }

    private void OnActivityTick(ActivityInfo info)
    {
        // The async lambda makes Invoke return a Task, which is discarded. Invoke returns at the
        // first await, and the rest of the lambda resumes on the UI thread once
        // ProcessActivitySecond completes.
        _ = Dispatcher.Invoke(async () =>
        {
            _lastActivity = info;

            TxtActiveDisplayName.Text = string.IsNullOrEmpty(info.DisplayName) ? "—" : info.DisplayName;
            TxtActiveProcess.Text = string.IsNullOrEmpty(info.ProcessName) ? "—" : info.ProcessName;

            SyncActiveCategorySegment(info);

            TxtIdleStatus.Text = info.IdleStatusText;
            // The maximum is clamped to at least 1 so the progress bar never has a zero range. For
            // example, a threshold of 0 with 5 idle seconds shows "5 / 1 с" and a full bar.
            int effectiveMaxIdle = Math.Max(1, info.EffectiveIdleThresholdSeconds);
            TxtIdleValue.Text = $"{info.IdleSeconds} / {effectiveMaxIdle} с";
            PbIdle.Maximum = effectiveMaxIdle;
            PbIdle.Value = Math.Min(info.IdleSeconds, effectiveMaxIdle);

            // Any of the three paused states overrides the category color. Neutral and unknown
            // categories fall through to the success color, just like Productive.
            if (info.IsAppPaused || info.IsLocked || info.IsIdlePaused)
            {
                PbIdle.Foreground = GetBrush("WarningBrush");
            }
            else
            {
                switch (info.Category)
                {
                    case AppCategory.Productive:
                        PbIdle.Foreground = GetBrush("SuccessBrush");
                        break;
                    case AppCategory.Entertainment:
                        PbIdle.Foreground = GetBrush("DangerBrush");
                        break;
                    default:
                        PbIdle.Foreground = GetBrush("SuccessBrush");
                        break;
                }
            }

            // The pairing-code countdown piggybacks on the per-second tick and updates only while
            // the QR panel is visible. With 545.4 s left, m is 9 and s is 5, giving "09:05".
            if (_activePairCodeExpiresUtc.HasValue && PanelQrDisplay.Visibility == Visibility.Visible)
            {
                var timeLeft = _activePairCodeExpiresUtc.Value - DateTime.UtcNow;
                if (timeLeft.TotalSeconds <= 0)
                {
                    TxtPairExpiry.Text = "Код истёк — сгенерируйте новый";
                    TxtPairExpiry.Foreground = GetBrush("WarningBrush");
                }
                else
                {
                    int m = (int)timeLeft.TotalMinutes;
                    int s = timeLeft.Seconds;
                    TxtPairExpiry.Text = $"Действует {m:D2}:{s:D2} · одноразовый";
                    TxtPairExpiry.Foreground = GetBrush("TextSecondaryBrush");
                }
            }

            // Balance sync sees the tick after the display has been updated, and the worked-today
            // total is read only after it finishes, so the total includes this second.
            await _balanceSyncService.ProcessActivitySecond(info);

            TxtWorkedToday.Text = FormatDurationCompact(_balanceSyncService.TotalWorkedTodaySeconds);
            
            // Only Productive time with no idle, lock or app pause counts toward the break timer.
            // Neutral time does not count.
            bool isActivelyWorking = info.Category == AppCategory.Productive && !info.IsIdlePaused && !info.IsLocked && !info.IsAppPaused;
            // True means the break service decided a reminder is due on this second, and the tray
            // shows it.
            bool notificationSent = _breakReminderService.ProcessSecond(isActivelyWorking);
            if (notificationSent)
            {
                _trayManager.ShowNotification("Пора сделать перерыв", "Непрерывная работа 45 минут. Отдохните от экрана 5 минут.");
            }

            // The presence check receives the tick plus recent video captions from the tab server.
            // A non-null challenge requests a prompt, which ShowPresenceCheckWindow drops if one
            // is already open.
            var presenceChallenge = _presenceCheckService.ProcessSecond(info, _tabServer.GetRecentVideoCaptions());
            if (presenceChallenge != null)
            {
                ShowPresenceCheckWindow(presenceChallenge);
            }

            // Minutes use integer division. With a 2700 s limit (45 m), 2400 s gives "40 / 45 м"
            // in the warning color because 40 >= 45 - 5. At 2700 s or more the text turns red.
            int currentWorkMinutes = _breakReminderService.CurrentWorkSeconds / 60;
            int maxWorkMinutes = _breakReminderService.WorkLimitSeconds / 60;
            TxtBreakProgress.Text = $"{currentWorkMinutes} / {maxWorkMinutes} м";
            TxtBreakProgress.Foreground = _breakReminderService.CurrentWorkSeconds >= _breakReminderService.WorkLimitSeconds
                ? GetBrush("DangerBrush")
                : (currentWorkMinutes >= maxWorkMinutes - 5)
                    ? GetBrush("WarningBrush")
                    : GetBrush("TextSecondaryBrush");
        });
    }

    private void ShowPresenceCheckWindow(PresenceChallenge challenge)
    {
        // At most one prompt is open at a time. Challenges that arrive while a prompt is open are
        // discarded.
        if (_activePresenceWindow != null)
        {
            return;
        }

        var window = new PresenceCheckWindow(
            challenge,
            onPassed: () =>
            {
                // Passing the check and resuming after a pause both clear the presence pause and
                // tell the service the prompt closed. Pausing alone only sets the presence pause
                // with its reason.
                _trackingService.SetPresencePaused(false);
                _presenceCheckService.NotifyPromptClosed();
            },
            onPaused: reason =>
            {
                _trackingService.SetPresencePaused(true, reason);
            },
            onResumedAfterPause: () =>
            {
                _trackingService.SetPresencePaused(false);
                _presenceCheckService.NotifyPromptClosed();
            });

        // The Closed handler is attached before Show, so the slot is freed however the window ends
        // up closing.
        window.Closed += (_, _) => _activePresenceWindow = null;
        _activePresenceWindow = window;
        window.Show();
    }

    private void SyncActiveCategorySegment(ActivityInfo info)
    {
        // The flag is raised while the segment toggles are set, so SegActiveCategory_Click, which
        // checks it, ignores anything arriving during this update.
        _isUpdatingUi = true;
        try
        {
            // A rule can be set only for a real process. That excludes the locked state, an empty
            // name, and the placeholder name that begins with the prefix checked here. The segment
            // is also disabled while tracking is paused.
            bool hasRule = !info.IsLocked && !string.IsNullOrEmpty(info.ProcessName) && !info.ProcessName.StartsWith("Переключитесь", StringComparison.Ordinal);
            ActiveCategorySegmentTrack.IsEnabled = hasRule && !info.IsAppPaused;

            SegActiveProductive.IsChecked = (info.Category == AppCategory.Productive);
            SegActiveNeutral.IsChecked = (info.Category == AppCategory.Neutral);
            SegActiveEntertainment.IsChecked = (info.Category == AppCategory.Entertainment);
        }
        finally
        {
            _isUpdatingUi = false;
        }
    }


    private void SegActiveCategory_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens during programmatic updates or before the first tick, because
        // _lastActivity is what the rule gets written for.
        if (_isUpdatingUi || _lastActivity == null) return;

        AppCategory cat;
        SiteCategory siteCat;
        // The sender selects a paired app and site category, and any sender other than the
        // productive or entertainment segment maps to Neutral.
        if (sender == SegActiveProductive)
        {
            cat = AppCategory.Productive;
            siteCat = SiteCategory.Productive;
        }
        else if (sender == SegActiveEntertainment)
        {
            cat = AppCategory.Entertainment;
            siteCat = SiteCategory.Entertainment;
        }
        else
        {
            cat = AppCategory.Neutral;
            siteCat = SiteCategory.Neutral;
        }

        if (_lastActivity.IsBrowserTab && _tabServer.CurrentTab != null)
        {
            var tab = _tabServer.CurrentTab;
            // Private tabs never receive rules or overrides.
            if (tab.IsPrivate) return;

            // A YouTube video is overridden by "youtube:" plus its VideoId, so that one video gets
            // a category without a rule for the whole domain. The tab's AiCategory and AiReason
            // are updated in place so the badge changes immediately.
            if (tab.Domain.Contains("youtube.com") && tab.IsVideo && !string.IsNullOrEmpty(tab.VideoId))
            {
                _aiClassifier.SetUserOverride("youtube:" + tab.VideoId, tab.Title, siteCat, "Установлено с дашборда");
                tab.AiCategory = siteCat == SiteCategory.Entertainment ? "Entertainment" : (siteCat == SiteCategory.Productive ? "Productive" : "Neutral");
                tab.AiReason = "Выбрано пользователем: " + siteCat;
            }
            else if (!string.IsNullOrWhiteSpace(tab.Domain))
            {
                // Any other domain gets both a persistent site rule and a classifier override.
                // Tabs with a blank domain get neither.
                _siteRulesService.AddOrUpdateRule(tab.Domain, siteCat, "Установлено с дашборда");
                _aiClassifier.SetUserOverride(tab.Domain, tab.Title, siteCat, "Установлено с дашборда");
            }

            // The browser card is repainted from the updated tab object right away, without
            // waiting for the next tab event.
            OnTabChanged(tab);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(_lastActivity.ProcessName))
            {
                // A blank display name on the tick falls back to the name the rules service gives
                // for the process.
                var displayName = string.IsNullOrWhiteSpace(_lastActivity.DisplayName)
                    ? _rulesService.GetDisplayName(_lastActivity.ProcessName)
                    : _lastActivity.DisplayName;
                _rulesService.AddOrUpdateRule(_lastActivity.ProcessName, displayName, cat);
            }
        }

        // An immediate tick makes the new category show up in the dashboard and in accounting
        // without waiting for the next scheduled second.
        _trackingService.TriggerImmediateTick();
    }

    private void OnBalanceUpdated()
    {
        Dispatcher.Invoke(() =>
        {
            // Negative balances are shown as zero. Minutes are not wrapped into hours, so 3725 s
            // shows as "62:05".
            int totalSeconds = Math.Max(0, _balanceSyncService.ServerBalanceSeconds);
            TxtBalanceLarge.Text = $"{totalSeconds / 60:D2}:{totalSeconds % 60:D2}";

            if (totalSeconds > 0)
            {
                TxtBalanceLarge.Foreground = GetBrush("TextPrimaryBrush");
                TxtBalanceSubline.Text = "Доступно на ПК и телефоне";
                TxtBalanceSubline.Foreground = GetBrush("TextSecondaryBrush");
                BalanceGlowEllipse.Opacity = 1.0;
            }
            else
            {
                TxtBalanceLarge.Foreground = GetBrush("TextMutedBrush");
                TxtBalanceSubline.Text = "Баланс пуст";
                TxtBalanceSubline.Foreground = GetBrush("TextMutedBrush");
                BalanceGlowEllipse.Opacity = 0.0;
            }

            if (_balanceSyncService.IsConnected)
            {
                StatusFooterDot.Fill = GetBrush("SuccessBrush");
                StatusFooterText.Text = _balanceSyncService.StatusSummary;
                StatusFooterText.Foreground = GetBrush("TextSecondaryBrush");

                TxtPopoverConnBadge.Text = "Онлайн";
                TxtPopoverConnBadge.Foreground = GetBrush("SuccessBrush");
            }
            else
            {
                StatusFooterDot.Fill = GetBrush("DangerBrush");
                StatusFooterText.Text = _balanceSyncService.StatusSummary;
                StatusFooterText.Foreground = GetBrush("DangerBrush");

                TxtPopoverConnBadge.Text = "Нет связи";
                TxtPopoverConnBadge.Foreground = GetBrush("DangerBrush");
            }

            // With no error detail, the popover shows a stable-connection line built from the
            // status summary. Otherwise it shows the error detail.
            TxtStatusErrorDetail.Text = string.IsNullOrWhiteSpace(_balanceSyncService.LastErrorDetail)
                ? "Соединение стабильно (" + _balanceSyncService.StatusSummary + ")."
                : _balanceSyncService.LastErrorDetail;

            var cfg = _settingsService.Settings;
            TxtCurrentRate.Text = $"{cfg.RateWork} : {cfg.RateReward}";

            // Refresh paired devices if connected and device count changed
            if (_balanceSyncService.IsConnected && _settingsService.Settings.Mode == SyncBackendMode.SupabaseCloud)
            {
                // _lastKnownDevicesCount starts at -1, so the first connected cloud update always
                // reloads the device list. After that, the list reloads only when the count
                // changes.
                if (_lastKnownDevicesCount != _balanceSyncService.ConnectedDevicesCount)
                {
                    _lastKnownDevicesCount = _balanceSyncService.ConnectedDevicesCount;
                    _ = LoadPairedDevicesUiAsync();
                }
            }
        });
    }

    private void BtnStatusFooter_Click(object sender, RoutedEventArgs e)
    {
        // The popover text is refreshed before the popup toggles, so opening it always shows
        // current detail.
        TxtStatusErrorDetail.Text = string.IsNullOrWhiteSpace(_balanceSyncService.LastErrorDetail)
            ? "Соединение активно: " + _balanceSyncService.StatusSummary
            : _balanceSyncService.LastErrorDetail;
        PopupStatusError.IsOpen = !PopupStatusError.IsOpen;
    }

    private async void BtnRetrySync_Click(object sender, RoutedEventArgs e)
    {
        PopupStatusError.IsOpen = false;
        // The ping's tuple result is discarded here. Only the popup is closed explicitly.
        await _balanceSyncService.PingServerAsync();
    }

    private void BtnCopyErrorLog_Click(object sender, RoutedEventArgs e)
    {
        var text = _balanceSyncService.GetFullDiagnosticsText();
        // If the full diagnostics text is blank, the short status summary is copied instead.
        if (string.IsNullOrWhiteSpace(text))
        {
            text = _balanceSyncService.StatusSummary;
        }

        Clipboard.SetText(text);
    }

    private void TabChanged(object sender, RoutedEventArgs e)
    {
        // This handler can run while XAML is still loading, before every named view is assigned,
        // so it returns until all four exist.
        if (ViewDashboard == null || ViewRules == null || ViewSettings == null || ViewAiReview == null) return;

        ViewDashboard.Visibility = TabNavDashboard.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ViewRules.Visibility = TabNavRules.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ViewAiReview.Visibility = TabNavAiReview.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ViewSettings.Visibility = TabNavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (TabNavSettings.IsChecked == true)
        {
            // The null-conditional is needed because this can run during InitializeComponent,
            // before the constructor assigns _settingsService. Paired devices load only when the
            // Settings tab opens in cloud mode.
            if (_settingsService?.Settings.Mode == SyncBackendMode.SupabaseCloud)
            {
                _ = LoadPairedDevicesUiAsync();
            }
        }
        MainScrollViewer?.ScrollToTop();
    }

    private void UpdateRulesList()
    {
        Dispatcher.Invoke(() =>
        {
            // Setting ItemsSource to null and then to a fresh ToList snapshot forces the list to
            // rebuild, and the copy means later changes in the service don't alter the bound list.
            ListRules.ItemsSource = null;
            ListRules.ItemsSource = _rulesService.Rules.ToList();
        });
    }

    private void UpdateSiteRulesList()
    {
        Dispatcher.Invoke(() =>
        {
            ListSiteRules.ItemsSource = null;
            ListSiteRules.ItemsSource = _siteRulesService.Rules.ToList();

            // The pending panel, the navigation badge and its count all come from one snapshot, so
            // they always agree.
            var pendingSites = _siteRulesService.PendingReview.ToList();
            ListPendingSites.ItemsSource = null;
            ListPendingSites.ItemsSource = pendingSites;
            PanelPendingSites.Visibility = pendingSites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            BadgeNavPending.Visibility = pendingSites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtNavPendingCount.Text = pendingSites.Count.ToString();
        });
    }

    private void OnTabChanged(BrowserTabInfo tab)
    {
        Dispatcher.Invoke(() =>
        {
            // Private tabs show a fixed "ignored" card, and both browser segments are cleared.
            if (tab.IsPrivate)
            {
                TxtBrowserActiveDomain.Text = "Приватный ресурс";
                TxtBrowserAiReason.Text = "Скрыто локальной политикой приватности";
                ApplyBrowserBadge("Игнорируется", "BorderDefaultBrush", "TextSecondaryBrush");
                SetBrowserSegments(null);
                return;
            }

            if (tab.Domain.Contains("youtube.com") && tab.IsVideo)
            {
                TxtBrowserActiveDomain.Text = $"youtube.com · {(string.IsNullOrEmpty(tab.Title) ? "Видео" : tab.Title)}";
                TxtBrowserAiReason.Text = tab.AiReason ?? "Классификация по названию видео";

                // YouTube video badges rely only on the tab's AiCategory. Anything other than
                // "Productive", including null, is shown as Entertainment.
                bool isProd = tab.AiCategory == "Productive";
                ApplyBrowserBadge(isProd ? "Полезное" : "Развлечение", isProd ? "SuccessBgBrush" : "DangerBgBrush", isProd ? "SuccessBrush" : "DangerBrush");
                SetBrowserSegments(isProd ? SiteCategory.Productive : SiteCategory.Entertainment);
            }
            else
            {
                TxtBrowserActiveDomain.Text = string.IsNullOrEmpty(tab.Domain) ? "Новая вкладка" : tab.Domain;
                TxtBrowserAiReason.Text = !string.IsNullOrEmpty(tab.Title) ? tab.Title : (tab.AiReason ?? "Активная вкладка браузера");

                // For other sites the stored rule decides. A domain still pending review is shown
                // as Productive when the AI classified the tab as Productive.
                var cat = _siteRulesService.GetCategory(tab.Domain);
                if (cat == SiteCategory.PendingReview && tab.AiCategory == "Productive")
                {
                    cat = SiteCategory.Productive;
                }

                switch (cat)
                {
                    case SiteCategory.Productive:
                        ApplyBrowserBadge("Полезное", "SuccessBgBrush", "SuccessBrush");
                        break;
                    case SiteCategory.Entertainment:
                        ApplyBrowserBadge("Развлечение", "DangerBgBrush", "DangerBrush");
                        break;
                    case SiteCategory.PendingReview:
                        ApplyBrowserBadge("Ожидает решения", "WarningBgBrush", "WarningBrush");
                        break;
                    default:
                        ApplyBrowserBadge("Нейтральное", "BorderDefaultBrush", "TextSecondaryBrush");
                        break;
                }

                SetBrowserSegments(cat);
            }
        });
    }

    private void ApplyBrowserBadge(string text, string bgResource, string fgResource)
    {
        // The brushes are looked up by resource key, so a key missing from the resources throws in
        // GetBrush.
        TxtBrowserCategory.Text = text;
        BadgeBrowserCategory.Background = GetBrush(bgResource);
        TxtBrowserCategory.Foreground = GetBrush(fgResource);
    }

    private void SetBrowserSegments(SiteCategory? cat)
    {
        // A null category, or Neutral, PendingReview or Ignore, leaves both browser segments
        // unchecked.
        _isUpdatingUi = true;
        try
        {
            SegBrowserProductive.IsChecked = (cat == SiteCategory.Productive);
            SegBrowserEntertainment.IsChecked = (cat == SiteCategory.Entertainment);
        }
        finally
        {
            _isUpdatingUi = false;
        }
    }

    private void BtnOverrideCurrentTabProductive_Click(object sender, RoutedEventArgs e)
    {
        // This applies the same YouTube-versus-domain logic as SegActiveCategory_Click, but always
        // sets Productive and reports it with its own reason text.
        if (_isUpdatingUi) return;
        var tab = _tabServer.CurrentTab;
        if (tab == null) return;

        if (tab.Domain.Contains("youtube.com") && tab.IsVideo && !string.IsNullOrEmpty(tab.VideoId))
        {
            _aiClassifier.SetUserOverride("youtube:" + tab.VideoId, tab.Title, SiteCategory.Productive, "Пользователь установил: Полезное");
            tab.AiCategory = "Productive";
            tab.AiReason = "Пользователь установил: Полезное";
        }
        else if (!string.IsNullOrWhiteSpace(tab.Domain))
        {
            _siteRulesService.AddOrUpdateRule(tab.Domain, SiteCategory.Productive, "Установлено пользователем");
            _aiClassifier.SetUserOverride(tab.Domain, tab.Title, SiteCategory.Productive, "Установлено пользователем");
        }

        OnTabChanged(tab);
        _trackingService.TriggerImmediateTick();
    }

    private void BtnOverrideCurrentTabEntertainment_Click(object sender, RoutedEventArgs e)
    {
        // This mirrors the productive override, with Entertainment as the category.
        if (_isUpdatingUi) return;
        var tab = _tabServer.CurrentTab;
        if (tab == null) return;

        if (tab.Domain.Contains("youtube.com") && tab.IsVideo && !string.IsNullOrEmpty(tab.VideoId))
        {
            _aiClassifier.SetUserOverride("youtube:" + tab.VideoId, tab.Title, SiteCategory.Entertainment, "Пользователь установил: Развлечение");
            tab.AiCategory = "Entertainment";
            tab.AiReason = "Пользователь установил: Развлечение";
        }
        else if (!string.IsNullOrWhiteSpace(tab.Domain))
        {
            _siteRulesService.AddOrUpdateRule(tab.Domain, SiteCategory.Entertainment, "Установлено пользователем");
            _aiClassifier.SetUserOverride(tab.Domain, tab.Title, SiteCategory.Entertainment, "Установлено пользователем");
        }

        OnTabChanged(tab);
        _trackingService.TriggerImmediateTick();
    }

    private void BtnAddSiteRule_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed domain must be non-blank. If it is blank, focus returns to the input and
        // nothing is saved.
        string domain = InputSiteDomain.Text.Trim();
        if (string.IsNullOrWhiteSpace(domain))
        {
            InputSiteDomain.Focus();
            return;
        }

        var selectedItem = ComboSiteCategory.SelectedItem as ComboBoxItem;
        // The selected item's Tag must hold a SiteCategory member name, because Enum.Parse throws
        // on any other text. With no selection the category is Productive.
        var tagStr = selectedItem?.Tag?.ToString() ?? "Productive";
        SiteCategory cat = Enum.Parse<SiteCategory>(tagStr);

        _siteRulesService.AddOrUpdateRule(domain, cat, "Добавлено вручную");
        InputSiteDomain.Clear();
    }

    private void BtnDeleteSiteRule_Click(object sender, RoutedEventArgs e)
    {
        // Each delete button carries the rule id in its Tag, and buttons without a string Tag are
        // ignored.
        if (sender is Button btn && btn.Tag is string id)
        {
            _siteRulesService.RemoveRule(id);
        }
    }

    private void BtnResolveProductive_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            // The pending entry's id comes from the button Tag. Resolving it goes through
            // SiteRulesService, whose rule-change event then refreshes the lists.
            _siteRulesService.ResolvePending(id, SiteCategory.Productive);
        }
    }

    private void BtnResolveEntertainment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            _siteRulesService.ResolvePending(id, SiteCategory.Entertainment);
        }
    }

    private void BtnResolveIgnore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            // Ignore is a distinct resolution from Productive and Entertainment.
            _siteRulesService.ResolvePending(id, SiteCategory.Ignore);
        }
    }

    private void BtnAddRule_Click(object sender, RoutedEventArgs e)
    {
        string proc = InputProcessName.Text.Trim();
        if (string.IsNullOrWhiteSpace(proc))
        {
            InputProcessName.Focus();
            return;
        }

        var selectedItem = ComboCategory.SelectedItem as ComboBoxItem;
        var catStr = selectedItem?.Tag?.ToString() ?? "Productive";
        // The Tag must name an AppCategory member, otherwise Enum.Parse throws. An empty display
        // name is passed for rules added by hand.
        AppCategory cat = Enum.Parse<AppCategory>(catStr);

        _rulesService.AddOrUpdateRule(proc, string.Empty, cat);
        InputProcessName.Clear();
    }

    private void BtnDeleteRule_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the process name that identifies the rule.
        if (sender is Button btn && btn.Tag is string proc)
        {
            _rulesService.RemoveRule(proc);
        }
    }

    private void BtnPauseToggle_Click(object sender, RoutedEventArgs e)
    {
        TogglePauseState();
    }

    private void TogglePauseState()
    {
        // The order matters: flip the pause state, update the window, mirror it to the tray, then
        // tick immediately so the paused status shows without delay.
        _trackingService.IsPaused = !_trackingService.IsPaused;
        UpdatePauseVisuals(_trackingService.IsPaused);
        _trayManager.SyncPauseState(_trackingService.IsPaused);
        _trackingService.TriggerImmediateTick();
    }

    private void UpdatePauseVisuals(bool isPaused)
    {
        if (isPaused)
        {
            TxtPauseLabel.Text = "Возобновить";
            PauseIndicatorDot.Fill = GetBrush("WarningBrush");
        }
        else
        {
            TxtPauseLabel.Text = "Пауза учёта";
            PauseIndicatorDot.Fill = GetBrush("TextSecondaryBrush");
        }
    }

    private void LoadSettingsIntoUI()
    {
        // The flag stops SliderIdle_ValueChanged and the radio handlers from saving values that
        // are only being loaded.
        _isUpdatingUi = true;
        try
        {
            var cfg = _settingsService.Settings;

            InputServerUrl.Text = cfg.LocalServerUrl;

            SliderIdle.Value = cfg.IdleThresholdSeconds;
            TxtSliderIdleVal.Text = $"{cfg.IdleThresholdSeconds} с";
            // The tracking service threshold is set directly as well, so it doesn't depend on the
            // slider's change event firing.
            _trackingService.IdleThresholdSeconds = cfg.IdleThresholdSeconds;

            ChkMinimizeToTray.IsChecked = cfg.MinimizeToTray;
            bool isAutoStart = AutoStartService.IsAutoStartEnabled();
            ChkAutoStart.IsChecked = isAutoStart;

            // The window always presents cloud mode: the local option and panel are collapsed and
            // the cloud radio is checked, whatever the saved mode is.
            RbModeLocal.Visibility = Visibility.Collapsed;
            PanelLocalSettings.Visibility = Visibility.Collapsed;
            RbModeSupabase.IsChecked = true;

            // RateWork 1 selects 1:1, RateWork 2 selects 2:1, and any other value selects 3:1.
            if (cfg.RateWork == 1) RbRatio1to1.IsChecked = true;
            else if (cfg.RateWork == 2) RbRatio2to1.IsChecked = true;
            else RbRatio3to1.IsChecked = true;

            TxtCurrentRate.Text = $"{cfg.RateWork} : {cfg.RateReward}";

            UpdateSettingsPanelsVisibility();
        }
        finally
        {
            _isUpdatingUi = false;
        }
    }

    private void SliderIdle_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // This can fire during InitializeComponent, before the label or the services exist, hence
        // the null checks.
        if (TxtSliderIdleVal == null) return;

        // The slider value is rounded to whole seconds, so 30.6 becomes 31. The tracking service
        // takes it even during load, but it is saved only when the user moves the slider.
        int val = (int)Math.Round(e.NewValue);
        TxtSliderIdleVal.Text = $"{val} с";

        if (_trackingService != null)
        {
            _trackingService.IdleThresholdSeconds = val;
        }

        if (!_isUpdatingUi && _settingsService != null)
        {
            var cfg = _settingsService.Settings;
            cfg.IdleThresholdSeconds = val;
            _settingsService.SaveSettings(cfg);
        }
    }

    // --- Переключение коэффициента обмена ---
    private async void RbRatio_Checked(object sender, RoutedEventArgs e)
    {
        // Checked fires during XAML load too, so the handler returns until every radio and the
        // sync service exist, and also during programmatic updates.
        if (_isUpdatingUi || RbRatio3to1 == null || RbRatio2to1 == null || RbRatio1to1 == null || _balanceSyncService == null) return;

        // 3 is the fallback when neither the 1:1 nor the 2:1 radio is checked. The reward side is
        // always sent as 1.
        int selectedWork = 3;
        if (RbRatio1to1.IsChecked == true) selectedWork = 1;
        else if (RbRatio2to1.IsChecked == true) selectedWork = 2;

        // Мгновенно обновляем отображение в UI без дебаунса
        if (TxtCurrentRate != null)
        {
            TxtCurrentRate.Text = $"{selectedWork} : 1";
        }

        await _balanceSyncService.UpdateExchangeRateAsync(selectedWork, 1);
    }

    private void UpdateSettingsPanelsVisibility()
    {
        if (PanelLocalSettings == null || PanelSupabaseSettings == null) return;

        RbModeLocal.Visibility = Visibility.Collapsed;
        PanelLocalSettings.Visibility = Visibility.Collapsed;
        PanelSupabaseSettings.Visibility = Visibility.Visible;
    }

    // --- Переключение режима синхронизации (Local / Cloud) ---
    private async void RbMode_Checked(object sender, RoutedEventArgs e)
    {
        // Panel visibility is applied before the guard, so it is correct even during loading. The
        // saved mode is always SupabaseCloud.
        UpdateSettingsPanelsVisibility();

        if (_isUpdatingUi || _settingsService == null || _balanceSyncService == null) return;

        var cfg = _settingsService.Settings;
        cfg.Mode = SyncBackendMode.SupabaseCloud;
        _settingsService.SaveSettings(cfg);

        await LoadPairedDevicesUiAsync();
        await _balanceSyncService.RefreshBalanceAsync();
    }

    private async void BtnCheckServer_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled for the whole check and restored in the finally block, whether
        // the ping succeeds or throws.
        BtnCheckServer.IsEnabled = false;
        BtnCheckServer.Content = "Проверка...";
        TxtLocalConnFeedback.Foreground = GetBrush("TextSecondaryBrush");
        TxtLocalConnFeedback.Text = "Проверка локального сервера...";
        TxtLocalConnFeedback.Visibility = Visibility.Visible;

        try
        {
            var cfg = _settingsService.Settings;
            // Mode and URL are saved and the auth token reset before the server is launched and
            // pinged.
            cfg.Mode = SyncBackendMode.LocalServer;
            cfg.LocalServerUrl = InputServerUrl.Text.Trim();
            _settingsService.SaveSettings(cfg);
            _balanceSyncService.ResetAuthToken();

            ServerLauncherService.EnsureServerRunning();

            var (ok, time, err) = await _balanceSyncService.PingServerAsync();
            if (ok)
            {
                // The balance is clamped to zero and shown as mm:ss along with the ping time in
                // milliseconds.
                int localBal = Math.Max(0, _balanceSyncService.ServerBalanceSeconds);
                TxtLocalConnFeedback.Foreground = GetBrush("SuccessBrush");
                TxtLocalConnFeedback.Text = $"Подключено · баланс {localBal / 60:D2}:{localBal % 60:D2} ({time} ms)";
            }
            else
            {
                TxtLocalConnFeedback.Foreground = GetBrush("DangerBrush");
                TxtLocalConnFeedback.Text = _balanceSyncService.LastErrorDetail ?? "Сервер недоступен";
            }
        }
        finally
        {
            BtnCheckServer.Content = "Проверить связь";
            BtnCheckServer.IsEnabled = true;
        }
    }

    private async void BtnGeneratePairCode_Click(object sender, RoutedEventArgs e)
    {
        BtnGeneratePairCode.IsEnabled = false;
        BtnGeneratePairCode.Content = "Генерация...";
        TxtPairFeedback.Visibility = Visibility.Collapsed;

        try
        {
            var (ok, codeResult, errorMsg) = await _balanceSyncService.CreatePairingCodeAsync();
            if (ok && codeResult != null)
            {
                // The QR payload carries the raw code. The formatted version is what is displayed.
                string qrPayload = "earntime://pair?code=" + codeResult.Code;
                ImgPairQr.Source = QrBitmapHelper.GenerateQrBitmap(qrPayload, 8);
                TxtPairCodeDisplay.Text = codeResult.FormattedCode;
                _activePairCodeExpiresUtc = codeResult.ExpiresAtUtc;
                PanelQrDisplay.Visibility = Visibility.Visible;
                // The expiry text starts as fixed text. The next activity tick replaces it with a
                // live countdown computed from _activePairCodeExpiresUtc.
                TxtPairExpiry.Text = "Действует 10:00 · одноразовый";
                TxtPairExpiry.Foreground = GetBrush("TextSecondaryBrush");

                await LoadPairedDevicesUiAsync();
            }
            else
            {
                TxtPairFeedback.Foreground = GetBrush("DangerBrush");
                TxtPairFeedback.Text = errorMsg ?? "Не удалось создать код сопряжения.";
                TxtPairFeedback.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            BtnGeneratePairCode.Content = "Обновить QR и код";
            BtnGeneratePairCode.IsEnabled = true;
        }
    }

    private void BtnCopyPairCode_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(TxtPairCodeDisplay.Text))
        {
            // Dashes are removed before copying, so "582-419" is copied as "582419".
            Clipboard.SetText(TxtPairCodeDisplay.Text.Replace("-", ""));
            BtnCopyPairCode.Content = "Скопировано";
        }
    }

    private void InputClaimPairCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any input that is not all digits is rejected and an error is shown.
        if (string.IsNullOrEmpty(e.Text) || !e.Text.All(char.IsDigit))
        {
            e.Handled = true;
            ShowPairValidationError("Код может содержать только цифры (формат 582-419).");
            return;
        }

        // The capacity check counts digits that would remain after the selection is replaced. With
        // 6 digits and 2 selected, 4 remain, so typing is allowed; with nothing selected, a
        // seventh digit is refused.
        int existingDigits = InputClaimPairCode.Text.Count(char.IsDigit);
        int selectedDigits = InputClaimPairCode.SelectedText.Count(char.IsDigit);
        if (existingDigits - selectedDigits >= 6)
        {
            e.Handled = true;
            ShowPairValidationError("Максимум 6 цифр (формат 582-419).");
        }
    }

    private void InputClaimPairCode_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter triggers the claim only when the button is enabled, and the key is always
            // consumed.
            if (BtnClaimPairCode.IsEnabled)
                BtnClaimPairCode_Click(sender, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space)
        {
            e.Handled = true;
            return;
        }

        // Backspace with the caret just after the dash deletes the third digit rather than the
        // dash. For "582-419" the digits become "58419", displayed as "584-19" with the caret at
        // 2.
        if (e.Key == Key.Back && InputClaimPairCode.SelectionLength == 0 && InputClaimPairCode.CaretIndex == 4)
        {
            string digitsOnlyStr = new string(InputClaimPairCode.Text.Where(char.IsDigit).ToArray());
            if (digitsOnlyStr.Length >= 3)
            {
                string updatedDigits = digitsOnlyStr.Remove(2, 1);
                ApplyFormattedPairCode(updatedDigits, true, 2);
                e.Handled = true;
            }
        }
    }

    private void InputClaimPairCode_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Only Unicode text can be pasted. The built-in paste is always cancelled, and the code
        // writes the field itself.
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var pasteText = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? "";
        // Up to six digits are kept and everything else is dropped. "code: 582 419!" becomes
        // "582419", shown as "582-419".
        var digitsOnly = pasteText.Where(char.IsDigit).Take(6).ToArray();
        string finalStr = new string(digitsOnly);

        e.CancelCommand();

        if (finalStr.Length == 0)
        {
            ShowPairValidationError("Вставленный текст не содержит цифр кода.");
            return;
        }

        ApplyFormattedPairCode(finalStr);

        if (finalStr.Length < 6)
        {
            ShowPairValidationError($"Недостаточно цифр: введено {finalStr.Length} из 6 (формат 582-419).");
        }
        else
        {
            TxtPairFeedback.Visibility = Visibility.Collapsed;
        }
    }

    private void InputClaimPairCode_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits made by ApplyFormattedPairCode itself are skipped, so reformatting doesn't
        // recurse.
        if (_isFormattingPairCode) return;

        var digitsOnly = InputClaimPairCode.Text.Where(char.IsDigit).Take(6).ToArray();
        string digitsStr = new string(digitsOnly);

        // A trailing dash is added only when the digit count has just risen to 3. Falling back to
        // 3 from 4 digits, or deleting the dash from "582-", leaves "582" without a dash, so
        // deletion isn't undone.
        bool suppressTrailingDash = digitsStr.Length == 3 && _prevPairDigitsCount < 3;
        ApplyFormattedPairCode(digitsStr, forceNoTrailingDash: !suppressTrailingDash);

        if (digitsStr.Length == 6 && TxtPairFeedback.Visibility == Visibility.Visible)
        {
            TxtPairFeedback.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyFormattedPairCode(string digits, bool forceNoTrailingDash = false, int? caretIndex = null)
    {
        _isFormattingPairCode = true;
        try
        {
            // More than 3 digits get a dash after the third. Exactly 3 digits get a trailing dash
            // unless forceNoTrailingDash is set. Fewer digits are left as typed.
            string formatted = digits.Length > 3
                ? digits.Substring(0, 3) + "-" + digits.Substring(3)
                : (!forceNoTrailingDash && digits.Length == 3 ? digits + "-" : digits);

            // The count recorded here is what the next TextChanged compares against to decide on
            // the trailing dash.
            _prevPairDigitsCount = digits.Length;

            // Text is assigned only when it differs, which avoids a redundant change and caret
            // reset.
            if (InputClaimPairCode.Text != formatted)
            {
                InputClaimPairCode.Text = formatted;
            }

            // Without an explicit index the caret goes to the end, and any index is clamped to the
            // text length.
            int finalCaretIndex = caretIndex ?? formatted.Length;
            InputClaimPairCode.CaretIndex = Math.Min(finalCaretIndex, formatted.Length);
        }
        finally
        {
            _isFormattingPairCode = false;
        }
    }

    private void ShowPairValidationError(string message)
    {
        TxtPairFeedback.Foreground = GetBrush("DangerBrush");
        TxtPairFeedback.Text = message;
        TxtPairFeedback.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// State for the pairing UI: the digit count after the last formatting, the formatting guard,
    /// the expiry of the code shown in the QR panel, and the last device count, where -1 means no
    /// count seen yet.
    /// </summary>
    private int _prevPairDigitsCount = 0;
    private bool _isFormattingPairCode;
    private DateTime? _activePairCodeExpiresUtc;
    private int _lastKnownDevicesCount = -1;

    private async void BtnClaimPairCode_Click(object sender, RoutedEventArgs e)
    {
        var digitsOnly = InputClaimPairCode.Text.Where(char.IsDigit).ToArray();
        string cleanCode = new string(digitsOnly);

        // Claims need exactly six digits. The formatting handlers cap the field at six, so "too
        // many" never reaches this point.
        if (cleanCode.Length == 0)
        {
            ShowPairValidationError("Введите 6-значный код подключения (формат 582-419).");
            InputClaimPairCode.Focus();
            return;
        }

        if (cleanCode.Length < 6)
        {
            ShowPairValidationError($"Недостаточно цифр: введено {cleanCode.Length} из 6 (нужно 6 цифр в формате 582-419).");
            InputClaimPairCode.Focus();
            return;
        }

        BtnClaimPairCode.IsEnabled = false;
        BtnClaimPairCode.Content = "Подключение...";
        TxtPairFeedback.Foreground = GetBrush("TextSecondaryBrush");
        TxtPairFeedback.Text = "Проверяем код на сервере...";
        TxtPairFeedback.Visibility = Visibility.Visible;

        try
        {
            var (ok, message) = await _balanceSyncService.ClaimPairingCodeAsync(cleanCode);
            TxtPairFeedback.Foreground = ok ? GetBrush("SuccessBrush") : GetBrush("DangerBrush");
            TxtPairFeedback.Text = message;

            // On success the field and stored digit count reset, and this window's own QR panel
            // and countdown are hidden.
            if (ok)
            {
                _prevPairDigitsCount = 0;
                InputClaimPairCode.Clear();
                PanelQrDisplay.Visibility = Visibility.Collapsed;
                _activePairCodeExpiresUtc = null;
                await LoadPairedDevicesUiAsync();
            }
        }
        finally
        {
            BtnClaimPairCode.Content = "Подключить";
            BtnClaimPairCode.IsEnabled = true;
        }
    }

    private async void BtnRefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        await LoadPairedDevicesUiAsync();
        await _balanceSyncService.RefreshBalanceAsync();
    }

    private async void BtnUnlinkDevice_Click(object sender, RoutedEventArgs e)
    {
        // The device id comes from the button Tag. The button is disabled only while its request
        // runs.
        if (sender is not Button btn || btn.Tag is not string deviceId) return;

        btn.IsEnabled = false;
        try
        {
            var (ok, message) = await _balanceSyncService.UnlinkDeviceAsync(deviceId);
            if (!ok)
            {
                TxtPairFeedback.Foreground = GetBrush("DangerBrush");
                TxtPairFeedback.Text = message ?? "Не удалось отвязать устройство.";
                TxtPairFeedback.Visibility = Visibility.Visible;
            }

            // The list is reloaded whether or not unlinking succeeded.
            await LoadPairedDevicesUiAsync();
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    private async Task LoadPairedDevicesUiAsync()
    {
        var (ok, devices, error) = await _balanceSyncService.GetPairedDevicesAsync();

        // Dispatcher.Invoke keeps the UI update on the window's thread wherever the awaited call
        // resumed. On success, devices must be non-null because Count is read.
        Dispatcher.Invoke(() =>
        {
            if (ok && devices.Count > 0)
            {
                ListPairedDevices.ItemsSource = devices;
                TxtNoDevicesHint.Visibility = Visibility.Collapsed;
            }
            else if (ok)
            {
                ListPairedDevices.ItemsSource = null;
                TxtNoDevicesHint.Text = "Устройство ещё не зарегистрировано. Нажмите «Показать QR и код».";
                TxtNoDevicesHint.Visibility = Visibility.Visible;
            }
            else
            {
                ListPairedDevices.ItemsSource = null;
                TxtNoDevicesHint.Text = error ?? "Ожидание подключения к EarnTime Cloud.";
                TxtNoDevicesHint.Visibility = Visibility.Visible;
            }
        });
    }

    private void ChkMinimizeToTray_Click(object sender, RoutedEventArgs e)
    {
        var cfg = _settingsService.Settings;
        // The checkbox state is saved, while OnClosing reads the checkbox itself, not the saved
        // setting.
        cfg.MinimizeToTray = ChkMinimizeToTray.IsChecked == true;
        _settingsService.SaveSettings(cfg);
    }

    private void ChkAutoStart_Click(object sender, RoutedEventArgs e)
    {
        bool val = ChkAutoStart.IsChecked == true;
        // The autostart change is applied first and then persisted. A tray notification appears
        // only when enabling it.
        AutoStartService.SetAutoStart(val);

        var cfg = _settingsService.Settings;
        cfg.AutoStart = val;
        _settingsService.SaveSettings(cfg);

        if (val)
        {
            _trayManager.ShowNotification("Автозапуск включён", "EarnTime будет стартовать вместе с Windows.");
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var screen = SystemParameters.WorkArea;

        // A window wider than 94% of the work area shrinks to 92% of it, never below MinWidth.
        // With a 1366 px work area, 1400 exceeds 1284.04 and becomes 1256.72.
        if (Width > screen.Width * 0.94)
        {
            Width = Math.Max(MinWidth, screen.Width * 0.92);
        }

        if (Height > screen.Height * 0.94)
        {
            Height = Math.Max(MinHeight, screen.Height * 0.90);
        }

        // The window is centred within the work area, so offsets from the taskbar are respected.
        Left = screen.Left + (screen.Width - Width) / 2;
        Top = screen.Top + (screen.Height - Height) / 2;

        UpdateResponsiveLayout(Width);

        string[] args = Environment.GetCommandLineArgs();
        // Launching with --minimized or --autostart, in any letter case, starts the window hidden
        // in the tray.
        if (args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)
                       || a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)))
        {
            Hide();
        }
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout(e.NewSize.Width);
    }

    private void UpdateResponsiveLayout(double width)
    {
        // Layout runs only once the named elements exist, because SizeChanged can fire early.
        if (ActiveWindowTopGrid == null || ActiveCategorySegmentTrack == null) return;

        // Below 820 px the category segment drops to a second row. The extra row is added only
        // once and stays in place after widening.
        if (width < 820)
        {
            if (ActiveWindowTopGrid.RowDefinitions.Count < 2)
            {
                ActiveWindowTopGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            Grid.SetColumn(ActiveCategorySegmentTrack, 0);
            Grid.SetRow(ActiveCategorySegmentTrack, 1);
            ActiveCategorySegmentTrack.HorizontalAlignment = HorizontalAlignment.Left;
            ActiveCategorySegmentTrack.Margin = new Thickness(0, 12, 0, 0);
        }
        else
        {
            Grid.SetColumn(ActiveCategorySegmentTrack, 1);
            Grid.SetRow(ActiveCategorySegmentTrack, 0);
            ActiveCategorySegmentTrack.HorizontalAlignment = HorizontalAlignment.Right;
            ActiveCategorySegmentTrack.Margin = new Thickness(16, 0, 0, 0);
        }
    }

    private void PerformExplicitExit()
    {
        // The flag must be set before Close so OnClosing skips the hide-to-tray path.
        _isExplicitExit = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unless the exit is explicit, a checked minimize-to-tray box turns the close into a hide,
        // and nothing shuts down.
        if (!_isExplicitExit && ChkMinimizeToTray.IsChecked == true)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Teardown closes any presence prompt, stops tracking and polling, disposes the tray and
        // tab server, stops the local server only if this app launched it, and then ends the
        // application.
        _activePresenceWindow?.ForceClose();
        _trackingService.Stop();
        _balancePollTimer.Stop();
        _trayManager.Dispose();
        _tabServer.Dispose();
        ServerLauncherService.StopServerIfOwned();

        base.OnClosing(e);
        Application.Current.Shutdown();
    }

    private Brush GetBrush(string resourceKey)
    {
        // FindResource throws when the key is missing, so every key passed in must exist in the
        // window's resources.
        return (Brush)FindResource(resourceKey);
    }

    private static string FormatDurationCompact(int totalSeconds)
    {
        // Examples: 45 gives "45 с", 120 gives "2 м", and 125 gives "2м 05с", with seconds
        // zero-padded to two digits.
        if (totalSeconds < 60) return $"{totalSeconds} с";
        int m = totalSeconds / 60;
        int s = totalSeconds % 60;
        return s > 0 ? $"{m}м {s:D2}с" : $"{m} м";
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Maximizing is undone at once, so the window stays in Normal or Minimized.
        if (WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Normal;
        }
    }

    private void BtnWindowMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnWindowCloseToTray_Click(object sender, RoutedEventArgs e)
    {
        // This only hides the window. It does not go through OnClosing, so tracking and services
        // keep running.
        Hide();
    }
}
