// Stand-in for the analytics collector: POST pendo/data/track takes one track event as the app's
// analytics service sends it (type "track", a snake_case event name, a visitor id), keeps it in
// memory and answers the event name and the count received so far.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StubServices;

public static class AnalyticsEndpoints
{
    public static void MapAnalytics(this WebApplication app)
    {
        var received = new ConcurrentQueue<JsonElement>();

        app.MapPost("pendo/data/track", (JsonElement body) =>
        {
            if (body.ValueKind != JsonValueKind.Object
                || !body.TryGetProperty("type", out var type) || type.GetString() != "track")
                return Results.BadRequest("Expected a track event.");
            if (!body.TryGetProperty("event", out var name) || name.GetString() is not { Length: > 0 } eventName
                || !Regex.IsMatch(eventName, "^[a-z0-9]+(_[a-z0-9]+)*$"))
                return Results.BadRequest("Expected a snake_case event name.");
            if (!body.TryGetProperty("visitor_id", out var visitor) || string.IsNullOrEmpty(visitor.GetString()))
                return Results.BadRequest("Expected a visitor id.");
            received.Enqueue(body.Clone());
            return Results.Json(new { received = eventName, count = received.Count });
        });
    }
}
