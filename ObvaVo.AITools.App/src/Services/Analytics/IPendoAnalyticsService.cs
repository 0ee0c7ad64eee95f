using System.Collections.Generic;

namespace ObvaVo.AITools.App.Services.Analytics;

/// <summary>
/// Service for Pendo analytics tracking
/// </summary>
public interface IPendoAnalyticsService
{
    /// <summary>
    /// Sets the visitor context for analytics tracking.
    /// Visitor ID should be a user email or other unique identifier.
    /// </summary>
    /// <param name="visitorId">The visitor identifier (user email)</param>
    /// <param name="accountId">Optional account identifier (Entitlement ID)</param>
    void SetVisitorContext(string visitorId, string? accountId = null);

    /// <summary>
    /// Tracks an analytics event.
    /// Event names are automatically normalized from any case to snake_case.
    /// </summary>
    /// <param name="eventName">The event name (will be normalized to snake_case)</param>
    /// <param name="properties">Optional event properties</param>
    /// <param name="syntheticUrl">Optional synthetic URL for session tracking</param>
    void TrackEvent(string eventName, Dictionary<string, object>? properties = null, string? syntheticUrl = null);
}
