/*
 * Builds one JSON "track" body per event and posts it to the collector without awaiting it, so
 * TrackEvent returns at once. The visitor set by SetVisitorContext is read once per event, and
 * events tracked before it is set go out as "anonymous". Event names pass through three regex
 * rewrites to snake_case before sending. Send failures and non-success statuses are only logged.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Configuration;

namespace ObvaVo.AITools.App.Services.Analytics;

/// <summary>
/// Sends each tracked event to the analytics collector in the background. Analytics must never
/// slow down or break a job, so nothing here throws or waits for the collector: failures are logged.
/// </summary>
public sealed partial class PendoAnalyticsService : IPendoAnalyticsService
{
    private readonly HttpClient _http;
    private readonly Uri _trackUri;
    private readonly ILogger<PendoAnalyticsService> _logger;
    /// <summary>
    /// Volatile, so a context set on one thread is seen by TrackEvent on another; the whole record
    /// is replaced at once, so an id and its account always arrive together.
    /// </summary>
    private volatile VisitorContext? _visitor;

    private sealed record VisitorContext(string VisitorId, string? AccountId);

    public PendoAnalyticsService(string analyticsBaseUrl, ILogger<PendoAnalyticsService>? logger = null)
    {
        _http = new HttpClient();
        // Trailing slashes are trimmed from the base before the configured track path is appended.
        _trackUri = new Uri(analyticsBaseUrl.TrimEnd('/') + PendoConfig.TrackEventPath);
        _logger = logger ?? NullLogger<PendoAnalyticsService>.Instance;
    }

    public void SetVisitorContext(string visitorId, string? accountId = null) =>
        _visitor = new VisitorContext(visitorId, accountId);

    public void TrackEvent(string eventName, Dictionary<string, object>? properties = null, string? syntheticUrl = null)
    {
        try
        {
            // Read once into a local, so the visitor id and the account id come from the same
            // context even if it is replaced during this call.
            var visitor = _visitor;
            var body = new TrackEventBody(
                "track",
                NormalizeEventName(eventName),
                visitor?.VisitorId ?? "anonymous",
                visitor?.AccountId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                properties is null ? null : new Dictionary<string, object>(properties),
                syntheticUrl is null ? null : new TrackContext(syntheticUrl, EnvironmentConfig.Environment));
            // SendAsync catches its own exceptions, so the discarded task does not fault.
            _ = SendAsync(body);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Analytics event {Event} not sent", eventName);
        }
    }

    private async Task SendAsync(TrackEventBody body)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(_trackUri, body).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("Analytics collector answered {Status} for {Event}", (int)response.StatusCode, body.Event);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Analytics event {Event} not sent", body.Event);
        }
    }

    /// <summary>
    /// Any casing or punctuation to snake_case: "Boost | AI Takeoff" gives "boost_ai_takeoff",
    /// "AutoBookmarkCompleted" gives "auto_bookmark_completed".
    /// </summary>
    internal static string NormalizeEventName(string eventName)
    {
        var words = LowerToUpper().Replace(eventName, "$1_$2");
        // Splits an acronym from the word after it: "PDFExport" becomes "PDF_Export", because the
        // greedy run backs off one letter to leave "Ex".
        words = AcronymToWord().Replace(words, "$1_$2");
        // Each run of spaces or punctuation becomes one underscore, then the edges are trimmed:
        // "Boost | AI Takeoff" gives "Boost_AI_Takeoff" before lowercasing.
        return NonAlphanumeric().Replace(words, "_").Trim('_').ToLowerInvariant();
    }

    [GeneratedRegex("([a-z0-9])([A-Z])")]
    private static partial Regex LowerToUpper();

    [GeneratedRegex("([A-Z]+)([A-Z][a-z])")]
    private static partial Regex AcronymToWord();

    [GeneratedRegex("[^A-Za-z0-9]+")]
    private static partial Regex NonAlphanumeric();

    /// <summary>
    /// The attributes fix the snake_case field names the collector receives, whatever the
    /// serializer's naming policy.
    /// </summary>
    private sealed record TrackEventBody(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("event")] string Event,
        [property: JsonPropertyName("visitor_id")] string VisitorId,
        [property: JsonPropertyName("account_id")] string? AccountId,
        [property: JsonPropertyName("timestamp")] long Timestamp,
        [property: JsonPropertyName("properties")] Dictionary<string, object>? Properties,
        [property: JsonPropertyName("context")] TrackContext? Context);

    /// <summary>
    /// Only sent when TrackEvent was given a syntheticUrl; it pairs that url with the configured
    /// environment.
    /// </summary>
    private sealed record TrackContext(
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("environment")] string Environment);
}
