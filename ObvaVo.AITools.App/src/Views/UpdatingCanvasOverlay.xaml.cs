using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Borderless WPF overlay window that displays a spinning loader plus a
/// message while an update is in progress.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class UpdatingCanvasOverlay : Window, IUpdatingCanvasOverlay
{
    /// <summary>
    /// The default is an empty string. The callback only fires on a change, so the XAML text shows
    /// until Message is first set.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(UpdatingCanvasOverlay),
            new FrameworkPropertyMetadata(string.Empty, OnMessageChanged));

    public string Message
    {
        get => (string)this.GetValue(MessageProperty);
        set => this.SetValue(MessageProperty, value);
    }

    public UpdatingCanvasOverlay()
    {
        InitializeComponent();
        this.Loaded += this.OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // One turn every 1.1 s, about 327 degrees per second, restarting from 0 each time the
        // window loads.
        var spin = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(1.1),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        this.SpinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);

        // Soft fade-in for the card so we are not slamming pixels in.
        var fade = new DoubleAnimation
        {
            From = 0.0,
            To = 0.9,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        this.Card.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Mutation scopes open and close on pool threads as well as the UI thread, so the window is
    /// reached through its own dispatcher.
    /// </summary>
    void IUpdatingCanvasOverlay.Show(string message) => this.OnDispatcher(() =>
    {
        this.Message = message;
        this.Show();
    });

    void IUpdatingCanvasOverlay.Hide() => this.OnDispatcher(this.Hide);

    /// <summary>
    /// Runs at once on the UI thread; from another thread it is queued rather than waited for, so
    /// a caller holding up the UI thread cannot deadlock on the overlay.
    /// </summary>
    private void OnDispatcher(Action action)
    {
        if (this.Dispatcher.CheckAccess())
            action();
        else
            this.Dispatcher.BeginInvoke(action);
    }

    private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null value fails the string pattern, so the previous text stays on screen.
        if (d is UpdatingCanvasOverlay overlay && e.NewValue is string text)
        {
            overlay.MessageText.Text = text;
        }
    }
}
