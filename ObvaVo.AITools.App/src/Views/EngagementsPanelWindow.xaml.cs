/*
 * Shows a web panel in its own window and holds off WebView2 setup until the window's content has
 * rendered. Setup gets the WebView2 core through WebView2EnvironmentCache and turns off dev tools,
 * context menus, the status bar and zoom. It then navigates to EngagementsPanelUrl or, when none
 * is set, to HTML read from an embedded resource. Any exception during setup is logged and
 * replaces the view with fallback text. Callers can await WaitForCloseAsync to resume after the
 * window closes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using ObvaVo.AITools.App.Services;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Owned window that hosts the Engagements panel WebView. Can run in two modes:
/// 1. URL mode: navigates to <see cref="EngagementsPanelUrl"/> when one is set.
/// 2. Placeholder mode: loads the bundled placeholder HTML ("Coming Soon") when no URL is set.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class EngagementsPanelWindow : Window
{
    /// <summary>
    /// Completed from the Closed handler; WaitForCloseAsync hands out its Task, so an await started
    /// before or after the close both finish.
    /// </summary>
    private readonly TaskCompletionSource _closedTcs = new();
    private string _engagementsPanelUrl = string.Empty;

    public EngagementsPanelWindow()
    {
        InitializeComponent();
        // EngagementsPanelUrl and Logger are read only when content renders, so they must be set
        // before the window is shown to take effect.
        ContentRendered += OnContentRendered;
        Closed += (_, _) => _closedTcs.TrySetResult();
    }

    public Task WaitForCloseAsync() => _closedTcs.Task;

    public ILogger? Logger { get; set; }

    /// <summary>
    /// URL of the panel content. When empty, no URL is loaded and the window
    /// falls back to the bundled placeholder/"Coming Soon" presentation.
    /// </summary>
    public string EngagementsPanelUrl
    {
        get => _engagementsPanelUrl;
        set => _engagementsPanelUrl = value;
    }


    /// <summary>
    /// An async void handler has no caller to observe exceptions, so InitializeWebView2Async
    /// catches its own errors.
    /// </summary>
    private async void OnContentRendered(object? sender, System.EventArgs e)
    {
        await this.InitializeWebView2Async();
    }

    private async Task InitializeWebView2Async()
    {
        try
        {
            // CoreWebView2 is null until this completes, so the settings and navigation below must
            // follow it.
            await WebView2EnvironmentCache.EnsureCoreWebView2Async(this.webView);

            this.webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            this.webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            this.webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            this.webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

            // Null, empty or whitespace-only counts as unset: a URL of "  " loads the placeholder
            // page.
            if (!string.IsNullOrWhiteSpace(this.EngagementsPanelUrl))
            {
                this.webView.CoreWebView2.Navigate(this.EngagementsPanelUrl);
            }
            else
            {
                // Fall back to the bundled placeholder when no URL is configured.
                string html = LoadPlaceholderHtml();
                this.webView.CoreWebView2.NavigateToString(html);
            }

            // At this point navigation has only been started, not finished; the loading
            // placeholder is swapped for the view as soon as it starts.
            this.webView.Visibility = Visibility.Visible;
            this.loadingPlaceholder.Visibility = Visibility.Collapsed;

            this.Logger?.LogDebug("Engagements panel WebView2 initialized");
        }
        catch (Exception ex)
        {
            this.Logger?.LogError(ex, "Failed to initialize WebView2 for engagements panel");
            this.ShowFallback();
        }
    }

    private void ShowFallback()
    {
        this.webView.Visibility = Visibility.Collapsed;
        this.loadingPlaceholder.Visibility = Visibility.Collapsed;
        this.fallbackText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the embedded page as text; when no resource is found under this name, the inline page
    /// from BuildFallbackHtml is returned instead.
    /// </summary>
    private static string LoadPlaceholderHtml()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = "ObvaVo.AITools.App.Resources.EngagementsPlaceholder.html";
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return BuildFallbackHtml();

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string BuildFallbackHtml()
    {
        return @"<!DOCTYPE html>
<html>
<body style=""display:flex;justify-content:center;align-items:center;height:100vh;margin:0;font-family:Segoe UI,sans-serif;"">
<div style=""text-align:center;"">
  <h1 style=""color:#006CBF;"">Coming Soon</h1>
  <p style=""color:#666;"">Marketing and product updates will appear here.</p>
</div>
</body>
</html>";
    }
}
