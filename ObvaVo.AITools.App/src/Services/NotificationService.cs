using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.Views;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Shows the commands' messages in one small toast window. A new message replaces the one on
/// screen. Download progress stays up until <see cref="Dismiss"/>; other messages close on their
/// own after a few seconds, errors later than the rest so they can be read.
/// </summary>
public class NotificationService : INotificationService
{
    private static readonly TimeSpan MessageLifetime = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ErrorLifetime = TimeSpan.FromSeconds(10);

    private readonly ILogger<NotificationService> _logger;
    // Both are created on first use on the UI thread, so building the service touches no window.
    private NotificationToast? _toast;
    private DispatcherTimer? _closeTimer;

    public NotificationService(ILogger<NotificationService>? logger = null)
    {
        _logger = logger ?? NullLogger<NotificationService>.Instance;
    }

    public void ShowInfo(string message) => Show(message, Brushes.Black, null, MessageLifetime);

    public void ShowSuccess(string message) => Show(message, Brushes.DarkGreen, null, MessageLifetime);

    public void ShowError(string message) => Show(message, Brushes.DarkRed, null, ErrorLifetime);

    /// <summary>
    /// <paramref name="fraction"/> is the fraction done, from 0 to 1, as the update download reports
    /// it; NaN or a negative value means the total is not known yet.
    /// </summary>
    public void ShowDownloadProgress(string message, double fraction) => Show(message, Brushes.Black, fraction, null);

    public void Dismiss() => OnUiThread(() =>
    {
        _closeTimer?.Stop();
        _toast?.Hide();
    });

    private void Show(string message, Brush foreground, double? progress, TimeSpan? lifetime)
    {
        _logger.LogDebug("Notification: {Message}", message);
        OnUiThread(() =>
        {
            _toast ??= new NotificationToast();
            _toast.ShowMessage(message, foreground, progress);

            _closeTimer ??= CreateCloseTimer();
            // Restarting the timer gives each new message its full time on screen.
            _closeTimer.Stop();
            if (lifetime is { } span)
            {
                _closeTimer.Interval = span;
                _closeTimer.Start();
            }
        });
    }

    private DispatcherTimer CreateCloseTimer()
    {
        var timer = new DispatcherTimer();
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _toast?.Hide();
        };
        return timer;
    }

    /// <summary>
    /// Commands report from pool threads as well as the UI thread; the toast lives on the
    /// application's dispatcher, and other threads queue to it without waiting.
    /// </summary>
    private void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            _logger.LogWarning("No application dispatcher; notification not shown");
            return;
        }

        if (dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
