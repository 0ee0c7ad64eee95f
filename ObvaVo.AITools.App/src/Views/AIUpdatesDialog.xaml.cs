using ObvaVo.AITools.App.Configuration;
using ObvaVo.AITools.App.Services;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Dialog shown when an update is available. Uses WebView2 to show the updates content.
/// Footer: non-admin = Close; admin = "Do not show this update again.", Remind Me Later, Upgrade Now.
/// </summary>
public partial class AIUpdatesDialog : AIToolsDialogBase
{
    private readonly string? _contentUrl;
    private readonly string _placeholderHtml;
    private bool _webView2Initialized;

    /// <summary>True when user clicked Upgrade Now (admin only).</summary>
    public bool UpgradeRequested { get; private set; }

    /// <summary>True when user checked "Do not show this update again." (admin only).</summary>
    public bool DoNotShowAgain { get; private set; }

    /// <summary>
    /// isAdmin chooses both the content source and the footer. Both footers start collapsed in
    /// XAML, so exactly one of them becomes visible.
    /// </summary>
    public AIUpdatesDialog(bool isAdmin)
    {
        InitializeComponent();
        _contentUrl = AIUpdatesConfig.GetContentUrl(isAdmin);
        _placeholderHtml = AIUpdatesConfig.GetPlaceholderHtml(isAdmin);

        if (isAdmin)
        {
            AdminFooter.Visibility = Visibility.Visible;
        }
        else
        {
            NonAdminFooter.Visibility = Visibility.Visible;
        }
    }

    protected override async void OnDialogContentRendered(object? sender, EventArgs e)
    {
        // ContentRendered can fire more than once. The flag is set before the first await, so
        // WebView2 setup is only ever attempted once.
        if (_webView2Initialized)
            return;
        _webView2Initialized = true;

        // This waits for Loaded-priority dispatcher work. If the dialog has closed by then, setup
        // is skipped.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        if (!IsLoaded)
            return;

        try
        {
            await WebView2EnvironmentCache.EnsureCoreWebView2Async(WebViewContent);

            // With a null URL from configuration, the placeholder HTML for the same admin mode is
            // shown.
            if (_contentUrl != null)
            {
                WebViewContent.CoreWebView2.Navigate(_contentUrl);
            }
            else
            {
                WebViewContent.CoreWebView2.NavigateToString(_placeholderHtml);
            }
        }
        catch (Exception ex)
        {
            // Any failure in setup or navigation swaps the browser for the static fallback text,
            // and the footer buttons stay usable.
            LogWebView2Error(ex);
            WebViewContent.Visibility = Visibility.Collapsed;
            FallbackMessage.Visibility = Visibility.Visible;
        }
    }

    private void OnUpgradeNow(object? sender, RoutedEventArgs e)
    {
        UpgradeRequested = true;
        // The checkbox exists only in the admin footer, so only the two admin buttons record it.
        // Close leaves DoNotShowAgain false.
        DoNotShowAgain = DoNotShowCheckBox.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private void OnRemindLater(object? sender, RoutedEventArgs e)
    {
        // The checkbox is recorded here as well, so it applies even when no upgrade is requested.
        DoNotShowAgain = DoNotShowCheckBox.IsChecked == true;
        DialogResult = false;
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Writes WebView2 runtime errors to a log file for troubleshooting.
    /// </summary>
    private static void LogWebView2Error(Exception ex)
    {
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObvaVo",
                "AITools",
                "Logs");
            Directory.CreateDirectory(logDir);
            var logFile = Path.Combine(logDir, "webview2-errors.log");
            File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 initialization failed:{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Ignore logging errors
        }
    }
}
