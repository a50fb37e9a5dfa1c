/*
 * Attached behaviour that replaces instant mouse-wheel scrolling on a ScrollViewer with eased
 * vertical motion. Each wheel event moves a target offset. A per-frame CompositionTarget.Rendering
 * handler then moves the current offset toward that target exponentially until it snaps into
 * place. State for each viewer lives in a weak table and is created on the first wheel event.
 * Pressing on a scrollbar or its thumb cancels the animation so dragging stays direct, and
 * unloading the viewer stops it too.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EarnTime.Windows.App.Helpers;

public static class SmoothScrollBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// The weak table holds state per viewer without keeping any viewer alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, ScrollState> States = new();

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scrollViewer) return;

        if ((bool)e.NewValue)
        {
            scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
            scrollViewer.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            scrollViewer.Unloaded += OnUnloaded;
        }
        else
        {
            scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
            scrollViewer.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            scrollViewer.Unloaded -= OnUnloaded;
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is ScrollViewer sv && States.TryGetValue(sv, out var state))
        {
            // Clearing the flag is enough, because the next Step call sees it and unsubscribes
            // itself.
            state.IsAnimating = false;
        }
    }

    // Если пользователь схватил ScrollBar-ползунок (а не колесико), показываем адекватное
    // мгновенное поведение — иначе анимация посреди перетаскивания выглядит как рывки/прыжки.
    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // No state means the wheel has never been used here, so there is nothing to cancel.
        if (!States.TryGetValue(sv, out var state)) return;

        DependencyObject? origin = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the clicked element, stopping at the viewer itself.
        while (origin != null && origin != sv)
        {
            if (origin is ScrollBar || origin is Thumb)
            {
                state.IsAnimating = false;
                state.CurrentOffset = sv.VerticalOffset;
                state.TargetOffset = sv.VerticalOffset;
                return;
            }
            origin = VisualTreeHelper.GetParent(origin);
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Content that does not overflow gets no handling, so the event continues as normal.
        if (sender is not ScrollViewer sv || sv.ScrollableHeight <= 0) return;

        var state = States.GetOrCreateValue(sv);
        // When idle, it resyncs to the real offset, because the user may have dragged or scrolled
        // some other way since the last animation.
        if (!state.IsAnimating)
        {
            state.CurrentOffset = sv.VerticalOffset;
            state.TargetOffset = sv.VerticalOffset;
        }

        double sensitivity = 0.95; // одно деление колеса (120) = около 114px
        // Positive Delta means wheel up, which lowers the target. One notch down (Delta -120) adds
        // 114 px.
        double newTarget = state.TargetOffset - (e.Delta * sensitivity);
        newTarget = Math.Clamp(newTarget, 0, sv.ScrollableHeight);

        // At a boundary with nothing animating, the event is left unhandled.
        if (Math.Abs(newTarget - state.TargetOffset) < 0.1 && !state.IsAnimating) return;

        state.TargetOffset = newTarget;
        e.Handled = true;

        // Only the wheel event that starts an animation subscribes a Step. Later wheel events just
        // move TargetOffset on the shared state, which the running Step picks up.
        if (!state.IsAnimating)
        {
            state.IsAnimating = true;
            state.LastTimestamp = Stopwatch.GetTimestamp();
            CompositionTarget.Rendering += Step;
        }

        void Step(object? s, EventArgs args)
        {
            if (!state.IsAnimating || !sv.IsLoaded)
            {
                CompositionTarget.Rendering -= Step;
                state.IsAnimating = false;
                return;
            }

            long now = Stopwatch.GetTimestamp();
            // Converts elapsed Stopwatch ticks to seconds.
            double deltaTime = (double)(now - state.LastTimestamp) / Stopwatch.Frequency;
            state.LastTimestamp = now;

            // Ограничиваем dt, чтобы не было больших скачков если кадр затянулся
            deltaTime = Math.Clamp(deltaTime, 0.001, 0.05);

            // Экспоненциальное сглаживание независимо от частоты кадров.
            // Полупериод ~36мс — степпинг мягкий, но видимое движение до остановки
            // занимает ~0.12с, так что прокрутка ощущается динамичной, не вязкой.
            const double speedConstant = 19.0;
            // At 60 fps, deltaTime is about 0.0167, so alpha = 1 - e^-0.317, about 0.27. Each
            // frame covers roughly 27% of the remaining distance.
            double alpha = 1.0 - Math.Exp(-speedConstant * deltaTime);

            state.CurrentOffset += (state.TargetOffset - state.CurrentOffset) * alpha;

            // Snaps to the target within 0.4 px, because exponential approach never reaches it
            // exactly.
            if (Math.Abs(state.TargetOffset - state.CurrentOffset) < 0.4)
            {
                state.CurrentOffset = state.TargetOffset;
                state.IsAnimating = false;
                CompositionTarget.Rendering -= Step;
            }

            sv.ScrollToVerticalOffset(state.CurrentOffset);
        }
    }

    /// <summary>
    /// Mutable animation state for one viewer, shared between the wheel handler and its Step
    /// closure.
    /// </summary>
    private sealed class ScrollState
    {
        public double TargetOffset;
        public double CurrentOffset;
        public bool IsAnimating;
        public long LastTimestamp;
    }
}
