using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// One WebView2 environment for every web view in the app. Creating it is slow, so the app starts
/// it early and each view reuses it; a single user-data folder also keeps the browser processes shared.
/// </summary>
public static class WebView2EnvironmentCache
{
    private static readonly object _gate = new();
    private static Task<CoreWebView2Environment>? _environment;

    private static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObvaVo", "AITools", "WebView2");

    public static Task<CoreWebView2Environment> GetOrCreateAsync()
    {
        lock (_gate)
        {
            // A failed creation is retried on the next request rather than cached for good.
            if (_environment is null || _environment.IsFaulted || _environment.IsCanceled)
            {
                _environment = CoreWebView2Environment.CreateAsync(null, UserDataFolder);
            }

            return _environment;
        }
    }

    /// <summary>Initialises the view's CoreWebView2 on the shared environment.</summary>
    public static async Task EnsureCoreWebView2Async(WebView2 webView)
    {
        var environment = await GetOrCreateAsync();
        await webView.EnsureCoreWebView2Async(environment);
    }
}
