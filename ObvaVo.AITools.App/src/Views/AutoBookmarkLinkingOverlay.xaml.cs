using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Non-modal progress card shown while linking bookmarks.
/// </summary>
public partial class AutoBookmarkLinkingOverlay : Window, IAutoBookmarkLinkingOverlay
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
    /// <summary>
    /// The window is reused for every run, so Show puts back the pending state that MarkComplete
    /// left behind. The link count is not shown.
    /// </summary>
    void IAutoBookmarkLinkingOverlay.Show(int bookmarkCount, int linkCount, int pageCount, bool showDurationWarning) =>
        OnDispatcher(() =>
        {
            ResultSummary = $"{bookmarkCount} bookmark(s) across {pageCount} page(s)";
            ShowDurationWarning = showDurationWarning;
            LinkingPendingIcon.Visibility = Visibility.Visible;
            LinkingDoneIcon.Visibility = Visibility.Collapsed;
            LinkingStatusText.Text = "Linking bookmarks…";
            ProgressIndicator.IsIndeterminate = true;
            Show();
        });

    void IAutoBookmarkLinkingOverlay.MarkComplete() => OnDispatcher(MarkComplete);

    void IAutoBookmarkLinkingOverlay.Hide() => OnDispatcher(Hide);

    /// <summary>
    /// Runs at once on the UI thread; from another thread it is queued rather than waited for, so
    /// a caller holding up the UI thread cannot deadlock on the overlay.
    /// </summary>
    private void OnDispatcher(Action action)
    {
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// One window serves every run, so the title-bar close only hides it; a closed window could
    /// not be shown again.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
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
