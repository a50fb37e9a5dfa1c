/*
 * Attached properties for showing placeholder text on input boxes. Placeholder stores the text
 * itself and defaults to empty. When MonitorPassword is set to true on a PasswordBox, the box's
 * PasswordChanged event is subscribed, and HasPassword is kept equal to whether the box holds any
 * characters, so styles can hide the placeholder once typing starts.
 */
using System.Windows;
using System.Windows.Controls;

namespace EarnTime.Windows.App.Helpers;

public static class PlaceholderHelper
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(PlaceholderHelper), new PropertyMetadata(string.Empty));

    public static string GetPlaceholder(DependencyObject obj) => (string)obj.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject obj, string value) => obj.SetValue(PlaceholderProperty, value);

    // MonitorPassword attached property
    public static readonly DependencyProperty MonitorPasswordProperty =
        DependencyProperty.RegisterAttached("MonitorPassword", typeof(bool), typeof(PlaceholderHelper), new PropertyMetadata(false, OnMonitorPasswordChanged));

    public static bool GetMonitorPassword(DependencyObject obj) => (bool)obj.GetValue(MonitorPasswordProperty);
    public static void SetMonitorPassword(DependencyObject obj, bool value) => obj.SetValue(MonitorPasswordProperty, value);

    // HasPassword attached property
    public static readonly DependencyProperty HasPasswordProperty =
        DependencyProperty.RegisterAttached("HasPassword", typeof(bool), typeof(PlaceholderHelper), new PropertyMetadata(false));

    public static bool GetHasPassword(DependencyObject obj) => (bool)obj.GetValue(HasPasswordProperty);
    public static void SetHasPassword(DependencyObject obj, bool value) => obj.SetValue(HasPasswordProperty, value);

    /// <summary>
    /// Only PasswordBox targets react, so setting MonitorPassword on another element does nothing.
    /// The callback runs only when the value actually changes, so setting true twice does not
    /// subscribe twice.
    /// </summary>
    private static void OnMonitorPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PasswordBox passwordBox)
        {
            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += OnPasswordChanged;
                // Syncs once right away, so a box that already holds a password shows the right
                // state before any edit.
                SetHasPassword(passwordBox, passwordBox.Password.Length > 0);
            }
            else
            {
                // After unsubscribing, HasPassword keeps whatever value it last had.
                passwordBox.PasswordChanged -= OnPasswordChanged;
            }
        }
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            SetHasPassword(passwordBox, passwordBox.Password.Length > 0);
        }
    }
}
