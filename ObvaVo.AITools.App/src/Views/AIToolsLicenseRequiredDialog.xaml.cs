/*
 * Shows the license-required content in a WebView2 control once the window first renders. It loads
 * the configured URL or, when none is set, the configured placeholder HTML; both are read once in
 * the constructor. If WebView2 setup or navigation throws, the error is appended to a log file
 * under local app data and a fallback message replaces the web view.
 */
using ObvaVo.AITools.App.Configuration;
using ObvaVo.AITools.App.Services;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Dialog shown when a free user tries to use an AI tool. Uses WebView2 to show GetContentUrl().
/// Falls back to a simple message if WebView2 fails.
/// </summary>
public partial class AIToolsLicenseRequiredDialog : AIToolsDialogBase
{
    private readonly string? _contentUrl;
    private readonly string _placeholderHtml;
    private bool _webView2Initialized;

    public AIToolsLicenseRequiredDialog()
    {
        InitializeComponent();
        _contentUrl = AIToolsLicenseConfig.GetContentUrl();
        _placeholderHtml = AIToolsLicenseConfig.GetPlaceholderHtml();
    }

    protected override async void OnDialogContentRendered(object? sender, EventArgs e)
    {
        if (_webView2Initialized)
            return;
        // The flag is set before the first await, so a repeated ContentRendered call cannot start
        // a second setup.
        _webView2Initialized = true;

        // Waits until the dispatcher has run Loaded-priority work; if the window is no longer
        // loaded by then, setup is skipped.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        if (!IsLoaded)
            return;

        try
        {
            await WebView2EnvironmentCache.EnsureCoreWebView2Async(WebViewContent);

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
            LogWebView2Error(ex);
            WebViewContent.Visibility = Visibility.Collapsed;
            FallbackMessage.Visibility = Visibility.Visible;
        }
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
        // Any logging failure is swallowed, so the caller still goes on to hide the web view and
        // show the fallback message.
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObvaVo",
                "AITools",
                "Logs");
            Directory.CreateDirectory(logDir);
            var logFile = Path.Combine(logDir, "webview2-errors.log");
            File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WebView2 initialization failed (AIToolsLicenseRequiredDialog):{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Ignore logging errors
        }
    }
}
