/*
 * Supplies the content for the updates page: a choice of two constant addresses keyed by whether
 * the user is an admin, plus a fallback HTML document built inline. GetContentUrl picks the admin
 * or non-admin constant and turns a blank value into null, so callers can check for null before
 * loading remote content. GetPlaceholderHtml returns a fixed page whose only varying part is one
 * extra paragraph, added for non-admin users. The methods share no state and can be called in any
 * order.
 */
namespace ObvaVo.AITools.App.Configuration;

/// <summary>
/// Configuration for AI & Pro Tools Updates hosted web pages.
/// </summary>
public static class AIUpdatesConfig
{
    /// <summary>URL displayed to admin users (who can directly update).</summary>
    public const string AdminUrl = "https://whatsnew.example/ps-whats-new";

    /// <summary>URL displayed to non-admin users (asking them to update).</summary>
    public const string NonAdminUrl = "https://whatsnew.example/ps-whats-new-non-admin";

    /// <summary>
    /// Returns the content URL for the given user type,
    /// or null if no URL is configured for the requested type.
    /// </summary>
    public static string? GetContentUrl(bool isAdmin)
    {
        // Only the flag picks the URL; for example, isAdmin false selects NonAdminUrl.
        var url = isAdmin ? AdminUrl : NonAdminUrl;
        // A blank or whitespace-only value becomes null rather than an empty string, so clearing
        // either constant turns off the URL for that user type. With the constants as written,
        // both flags return a non-null URL.
        return string.IsNullOrWhiteSpace(url) ? null : url;
    }

    /// <summary>
    /// Placeholder HTML for the updates page.
    /// Admin users see the update CTA; non-admins see the I.T. contact message.
    /// </summary>
    public static string GetPlaceholderHtml(bool isAdmin)
    {
        // Admins get an empty string, so the {extra} slot near the end of the body renders
        // nothing. Non-admins get the contact-your-administrator paragraph, styled by the
        // admin-notice CSS rule.
        var extra = isAdmin
            ? ""
            : "<p class=\"admin-notice\"><strong>Contact your I.T. administrator and ask to be updated today!</strong></p>";

        // This is a verbatim interpolated string. Doubled quotes become literal quotes, and
        // doubled braces become literal CSS braces. Any CSS rule added here must also double its
        // braces, or the compiler reads it as an interpolation hole. The play button's triangle is
        // drawn only with CSS borders on the ::after pseudo-element, with no image.
        return $@"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8""/>
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0""/>
    <style>
        * {{ margin: 0; padding: 0; box-sizing: border-box; }}
        body {{
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background: #FFFFFF;
            color: #333333;
            padding: 32px 36px 24px;
        }}
        h1 {{
            font-size: 22px;
            font-weight: 700;
            color: #1A1A1A;
            line-height: 1.3;
            margin-bottom: 16px;
        }}
        h2 {{
            font-size: 14px;
            font-weight: 700;
            color: #1A1A1A;
            margin-bottom: 16px;
        }}
        p {{
            font-size: 14px;
            color: #333333;
            line-height: 1.6;
            margin-bottom: 16px;
        }}
        ul {{
            list-style: disc;
            padding-left: 24px;
            margin-bottom: 20px;
        }}
        li {{
            font-size: 14px;
            color: #333333;
            line-height: 1.6;
            margin-bottom: 8px;
        }}
        li strong {{
            color: #1A1A1A;
        }}
        .video-placeholder {{
            background: #4A4A4A;
            border-radius: 4px;
            height: 200px;
            display: flex;
            align-items: center;
            justify-content: center;
            margin-bottom: 20px;
        }}
        .play-btn {{
            width: 56px;
            height: 56px;
            background: rgba(255,255,255,0.3);
            border-radius: 50%;
            display: flex;
            align-items: center;
            justify-content: center;
        }}
        .play-btn::after {{
            content: '';
            display: block;
            width: 0;
            height: 0;
            border-style: solid;
            border-width: 12px 0 12px 22px;
            border-color: transparent transparent transparent white;
            margin-left: 4px;
        }}
        .links {{
            font-size: 14px;
            margin-bottom: 16px;
        }}
        .links a {{
            color: #006CBF;
            text-decoration: underline;
        }}
        .admin-notice {{
            font-size: 14px;
            color: #1A1A1A;
        }}
    </style>
</head>
<body>
    <h1>AI-powered takeoff is here — get your next takeoff done up to 95% faster!</h1>

    <h2>BelveRia™ is now available in ObvaVo® 11.</h2>

    <p>
        <strong>What is BelveRia?</strong> It's RaldaNix's AI-powered takeoff
        solution that can save you up to <strong>95% of your time</strong> versus manual takeoff.
        BelveRia delivers lightning fast, accurate results for walls, areas, and
        counts. Perfect for drywall and framing contractors, ceiling contractors,
        painters, and many other trades — get a full page of takeoff in seconds,
        so you spend your time on analysis and fine-tuning, not monotonous clicking.
    </p>

    <p>In addition to BelveRia, you can reap the benefits of:</p>

    <ul>
        <li><strong>Auto Count:</strong> AI-powered Auto Count lets you count anything on your projects, labeled or not.</li>
        <li><strong>Auto Scale:</strong> Let AI set the scale for 1, 10, or 100 pages or more — in seconds.</li>
        <li><strong>Auto Bookmark:</strong> Don't spend hours creating bookmarks to plan details — let AI do it for you in minutes.</li>
    </ul>

    <div class=""video-placeholder"">
        <div class=""play-btn""></div>
    </div>

    <p class=""links"">
        Check out the <a href=""#"">release notes</a> and learn <a href=""#"">how to update</a>.
    </p>

    {extra}
</body>
</html>";
    }
}
