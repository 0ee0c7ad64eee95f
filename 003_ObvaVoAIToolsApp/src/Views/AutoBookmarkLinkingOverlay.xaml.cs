using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Non-modal progress card shown while linking bookmarks.
/// </summary>
public partial class AutoBookmarkLinkingOverlay : Window
{
    /// <summary>
    /// This is a plain Window, so none of the AIToolsDialogBase settings (topmost, no taskbar
    /// entry, view model close handling) apply.
    /// </summary>
    public AutoBookmarkLinkingOverlay()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public string ResultSummary
    {
        get => ResultSummaryText.Text;
        set => ResultSummaryText.Text = value;
    }

    /// <summary>Shows or hides the duration subtitle.</summary>
    public bool ShowDurationWarning
    {
        get => DurationSubtitle.Visibility == Visibility.Visible;
        set => DurationSubtitle.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public void MarkComplete()
    {
        LinkingPendingIcon.Visibility = Visibility.Collapsed;
        LinkingDoneIcon.Visibility = Visibility.Visible;
        LinkingStatusText.Text = "Bookmarks linked";
        // The bar leaves indeterminate mode so the fill set below shows as a full bar.
        ProgressIndicator.IsIndeterminate = false;
        ProgressIndicator.Value = ProgressIndicator.Maximum;
    }
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Card starts at opacity 0 in XAML, so without this animation the card would stay
        // invisible.
        var fadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Card.BeginAnimation(OpacityProperty, fadeIn);
    }
}
