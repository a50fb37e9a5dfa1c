/*
 * Code-built, borderless, topmost popup that asks a PresenceChallenge question with a 35-second
 * countdown and reports the outcome through three callbacks. A correct pick calls onPassed and
 * closes the window. Two wrong picks, or the countdown running out, switch it to paused mode: the
 * options are hidden, onPaused receives a reason, and a resume button appears that calls
 * onResumedAfterPause and then closes. OnClosing cancels every close until _allowClose is set,
 * which happens only on a correct answer, on resume, or in ForceClose. The timer starts in the
 * constructor, and the window is placed in a random screen zone once it loads.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EarnTime.Windows.App.Services;

namespace EarnTime.Windows.App.Helpers;

public sealed class PresenceCheckWindow : Window
{
    private const int TimeoutSeconds = 35;
    private readonly PresenceChallenge _challenge;
    private readonly Action _onPassed;
    private readonly Action<string> _onPaused;
    private readonly Action _onResumedAfterPause;
    private readonly DispatcherTimer _countdownTimer;
    private readonly TextBlock _txtTimer;
    private readonly TextBlock _txtFeedback;
    private readonly StackPanel _optionsPanel;
    private readonly Button _btnResume;
    /// <summary>
    /// Counts down once per tick from TimeoutSeconds. Reaching zero triggers the pause.
    /// </summary>
    private int _remainingSeconds = TimeoutSeconds;
    /// <summary>
    /// Reaching 2 wrong picks pauses the window.
    /// </summary>
    private int _wrongAttempts;
    /// <summary>
    /// Once set it is never cleared. From then on, the only way out is the resume button or
    /// ForceClose.
    /// </summary>
    private bool _isPausedMode;
    /// <summary>
    /// Gate read by OnClosing. It is set just before each intended Close call.
    /// </summary>
    private bool _allowClose;

    public PresenceCheckWindow(
        PresenceChallenge challenge,
        Action onPassed,
        Action<string> onPaused,
        Action onResumedAfterPause)
    {
        _challenge = challenge;
        _onPassed = onPassed;
        _onPaused = onPaused;
        _onResumedAfterPause = onResumedAfterPause;

        // A DispatcherTimer ticks on the UI thread, so OnCountdownTick can update the TextBlocks
        // directly.
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) => OnCountdownTick();

        Width = 340;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // The popup appears without taking keyboard focus from the window the user is working in.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;

        var root = new Border
        {
            Background = CreateBrush("#141917"),
            BorderBrush = CreateBrush("#2A3D34"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(18)
        };

        var mainStack = new StackPanel();

        // Заголовок + счётчик
        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var headerText = new TextBlock
        {
            Text = "✦ EarnTime · Проверка внимания",
            Foreground = CreateBrush("#7AD9B3"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        };
        DockPanel.SetDock(headerText, Dock.Left);
        _txtTimer = new TextBlock
        {
            Text = $"{_remainingSeconds} с",
            Foreground = CreateBrush("#F2B866"),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(_txtTimer, Dock.Right);
        headerRow.Children.Add(headerText);
        headerRow.Children.Add(_txtTimer);
        mainStack.Children.Add(headerRow);

        // Вопрос
        var txtPrompt = new TextBlock
        {
            Text = challenge.Prompt,
            Foreground = CreateBrush("#E6ECE8"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        };
        mainStack.Children.Add(txtPrompt);

        var txtSubtitle = new TextBlock
        {
            Text = challenge.SubtitleHint,
            Foreground = CreateBrush("#8E9C95"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        mainStack.Children.Add(txtSubtitle);

        // Кнопки с вариантами ответа
        _optionsPanel = new StackPanel();
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        for (int i = 0; i < challenge.Options.Length; i++)
        {
            // The for-loop variable is shared across iterations, so each click handler needs its
            // own copy. Without it, every button would report the final value of i.
            int idx = i;
            var btn = new Button
            {
                Content = challenge.Options[i],
                Margin = new Thickness(4),
                Padding = new Thickness(10, 9, 10, 9),
                Background = CreateBrush("#1F2824"),
                Foreground = CreateBrush("#E6ECE8"),
                BorderBrush = CreateBrush("#2E3E36"),
                BorderThickness = new Thickness(1),
                FontSize = 12.5,
                FontWeight = FontWeights.Medium,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The clicked button is passed along so that a wrong pick can disable and recolour
            // that same button.
            btn.Click += (_, _) => HandleOptionClick(idx, btn);
            grid.Children.Add(btn);
        }
        _optionsPanel.Children.Add(grid);
        mainStack.Children.Add(_optionsPanel);

        // Строка обратной связи об ошибке
        _txtFeedback = new TextBlock
        {
            Text = "",
            Foreground = CreateBrush("#F28B82"),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        mainStack.Children.Add(_txtFeedback);

        // Кнопка возобновления после паузы (появляется только в режиме паузы)
        _btnResume = new Button
        {
            Content = "Я вернулся — продолжить учёт",
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12, 9, 12, 9),
            Background = CreateBrush("#7AD9B3"),
            Foreground = CreateBrush("#07261A"),
            BorderThickness = new Thickness(0),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Visibility = Visibility.Collapsed
        };
        _btnResume.Click += (_, _) =>
        {
            _allowClose = true;
            _countdownTimer.Stop();
            _onResumedAfterPause();
            Close();
        };
        mainStack.Children.Add(_btnResume);

        root.Child = mainStack;
        Content = root;

        Loaded += (_, _) => PositionInRandomScreenZone();
        // The countdown begins at construction, not at Show, so any delay before the window is
        // shown uses up answer time.
        _countdownTimer.Start();
    }

    /// <summary>
    /// Lets the owner close the window from outside without invoking any of the three callbacks.
    /// </summary>
    public void ForceClose()
    {
        _allowClose = true;
        _countdownTimer.Stop();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            return;
        }
        // Stopping the timer here covers close paths that did not stop it themselves.
        _countdownTimer.Stop();
        base.OnClosing(e);
    }

    /// <summary>
    /// Chooses one of six zones: zone % 3 picks the left, centre or right column, and zone &lt; 3
    /// picks the top row, otherwise the bottom. For example, zone 4 gives the centre column on the
    /// bottom row. A random jitter of ±18 px horizontally and ±14 px vertically is then added.
    /// </summary>
    private void PositionInRandomScreenZone()
    {
        var work = SystemParameters.WorkArea;
        int zone = System.Random.Shared.Next(0, 6);
        const double margin = 24;
        double jitterX = System.Random.Shared.Next(-18, 19);
        double jitterY = System.Random.Shared.Next(-14, 15);

        double width = ActualWidth > 0 ? ActualWidth : Width;
        // Falls back to 210 px if the height has not been measured yet.
        double height = ActualHeight > 0 ? ActualHeight : 210;

        double x = (zone % 3) switch
        {
            0 => work.Left + margin,
            1 => work.Left + (work.Width - width) / 2,
            _ => work.Right - width - margin
        };
        double y = (zone < 3)
            ? work.Top + margin
            : work.Bottom - height - margin;

        // Clamping keeps the window at least 8 px inside the work area. Math.Max keeps the upper
        // bound from falling below the lower one when the window is larger than the area, since
        // Math.Clamp throws if min exceeds max.
        Left = Math.Clamp(x + jitterX, work.Left + 8, Math.Max(work.Left + 8, work.Right - width - 8));
        Top = Math.Clamp(y + jitterY, work.Top + 8, Math.Max(work.Top + 8, work.Bottom - height - 8));
    }

    private void HandleOptionClick(int index, Button clickedButton)
    {
        // Clicks after pausing are ignored. The options panel is hidden by then anyway.
        if (_isPausedMode) return;

        if (index == _challenge.CorrectIndex)
        {
            _allowClose = true;
            _countdownTimer.Stop();
            _onPassed();
            Close();
            return;
        }

        _wrongAttempts++;
        // A disabled button cannot be picked again, so the two wrong attempts are always two
        // different options.
        clickedButton.IsEnabled = false;
        clickedButton.Background = CreateBrush("#3A2021");

        if (_wrongAttempts >= 2)
        {
            EnterPausedMode("2 неверных ответа — начисление поставлено на паузу");
        }
        else
        {
            _txtFeedback.Text = "Не совсем — осталась 1 попытка";
            _txtFeedback.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// On the first tick the count drops to 34. At 10 the timer text turns red, and at 0 the window
    /// pauses, so the timeout lands 35 ticks after the timer starts.
    /// </summary>
    private void OnCountdownTick()
    {
        _remainingSeconds--;
        // Math.Max keeps the displayed value from going negative.
        _txtTimer.Text = $"{Math.Max(0, _remainingSeconds)} с";
        if (_remainingSeconds <= 10)
        {
            _txtTimer.Foreground = CreateBrush("#F28B82");
        }

        if (_remainingSeconds <= 0)
        {
            EnterPausedMode("Время ответа вышло — начисление на паузе");
        }
    }

    private void EnterPausedMode(string reason)
    {
        _isPausedMode = true;
        // Stopping the timer keeps a later tick from entering paused mode a second time. The
        // window stays open because _allowClose is not set here.
        _countdownTimer.Stop();

        _optionsPanel.Visibility = Visibility.Collapsed;
        _txtTimer.Text = "ПАУЗА";
        _txtTimer.Foreground = CreateBrush("#F28B82");
        _txtFeedback.Text = reason;
        _txtFeedback.Visibility = Visibility.Visible;
        _btnResume.Visibility = Visibility.Visible;

        // The callback runs after the UI shows the paused state.
        _onPaused(reason);
    }

    /// <summary>
    /// Creates a new brush from a hex colour string on each call.
    /// </summary>
    private static Brush CreateBrush(string hex)
        => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
