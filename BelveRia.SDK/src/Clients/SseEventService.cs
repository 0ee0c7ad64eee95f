using System.Net.ServerSentEvents;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BelveRia.SDK.Interfaces;
using BelveRia.SDK.Models.Sse;

namespace BelveRia.SDK.Clients;

/// <summary>
/// <see cref="ISseEventService"/> over HTTP.
/// <list type="bullet">
/// <item>GET jobs/{jobId}/events (text/event-stream): frames named "progress", "result" or
///   "error", each with an SseEvent JSON body {job_id, status, progress, message?, data?}.
///   A job streams its progress events, then one result (COMPLETED) or error (FAILED or ABORTED,
///   the reason in message), then the stream closes.</item>
/// <item>GET jobs/{jobId} → JobDetails.</item>
/// </list>
/// A project's job id is its project id; count-anything and auto-linking name theirs in their
/// replies. Bearer token and errors as in <see cref="BoostClient"/>.
/// </summary>
public sealed class SseEventService : ISseEventService
{
    private readonly ApiConnection _api;

    /// <summary>A stream lasts as long as its job, so the HttpClient has no timeout.</summary>
    public SseEventService(string baseUrl)
        => _api = new ApiConnection(ApiConnection.CreateHttpClient(baseUrl, Timeout.InfiniteTimeSpan));

    public void SetBearerToken(string token) => _api.SetBearerToken(token);

    public async IAsyncEnumerable<SseEvent> SubscribeAsync(string jobId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var request = _api.Request(HttpMethod.Get, $"jobs/{Uri.EscapeDataString(jobId)}/events");
        request.Headers.Accept.ParseAdd("text/event-stream");
        using var response = await _api.SendAsync(request, cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        // SseEventType has no string converter, so the frame name is matched here; frames with
        // other names (keep-alives, "message") are skipped. The name must equal a member's name,
        // as Enum.TryParse alone would also take "0" or "progress,result".
        var parser = SseParser.Create(stream, (eventType, data) =>
            Enum.TryParse<SseEventType>(eventType, ignoreCase: true, out var type)
                && string.Equals(type.ToString(), eventType, StringComparison.OrdinalIgnoreCase)
                ? Parse(type, data)
                : null);

        await foreach (var item in parser.EnumerateAsync(cancellationToken).ConfigureAwait(false))
        {
            if (item.Data is { } sseEvent)
                yield return sseEvent;
        }
    }

    /// <summary>
    /// Returns the result or error event that ends the job, or null when the stream closes first.
    /// </summary>
    public async Task<SseEvent?> WaitForCompletionAsync(string jobId, CancellationToken cancellationToken = default)
    {
        await foreach (var sseEvent in SubscribeAsync(jobId, cancellationToken).ConfigureAwait(false))
        {
            if (sseEvent.EventType != SseEventType.Progress)
                return sseEvent;
        }
        return null;
    }

    public Task<JobDetails> GetJobDetailsAsync(string jobId, CancellationToken cancellationToken = default)
        => _api.GetAsync<JobDetails>($"jobs/{Uri.EscapeDataString(jobId)}", cancellationToken);

    private static SseEvent Parse(SseEventType type, ReadOnlySpan<byte> data)
    {
        var sseEvent = data.IsEmpty ? new SseEvent() : JsonSerializer.Deserialize<SseEvent>(data, ApiConnection.JsonOptions) ?? new SseEvent();
        sseEvent.EventType = type;
        return sseEvent;
    }

    public void Dispose() => _api.Dispose();
}
