namespace ObvaVo.AITools.App.Configuration;

/// <summary>
/// Content of the "licence required" dialog. The subscription upgrade page is not fixed: the update
/// service names it at start-up, and until it has, the dialog shows the placeholder page.
/// </summary>
public static class AIToolsLicenseConfig
{
    private static volatile string? _contentUrl;

    /// <summary>Records the upgrade page the update service named; null or blank clears it.</summary>
    public static void SetContentUrl(string? url) =>
        _contentUrl = string.IsNullOrWhiteSpace(url) ? null : url;

    /// <summary>The upgrade page to show, or null when none is known yet.</summary>
    public static string? GetContentUrl() => _contentUrl;

    /// <summary>Shown when no upgrade page is known or it cannot be loaded.</summary>
    public static string GetPlaceholderHtml() => """
        <!DOCTYPE html>
        <html lang="en">
        <head>
            <meta charset="UTF-8"/>
            <style>
                body { font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; color: #333333; padding: 32px 36px 24px; }
                h1 { font-size: 22px; color: #1A1A1A; margin-bottom: 16px; }
                p { font-size: 14px; line-height: 1.6; }
            </style>
        </head>
        <body>
            <h1>A BelveRia™ AI Tools subscription is required</h1>
            <p>Your current ObvaVo subscription does not include the AI Tools. Contact your RaldaNix representative to upgrade your subscription.</p>
        </body>
        </html>
        """;
}
