/*
 * Declares a disposable service that, once given a bearer token, streams a job's events, waits for
 * its final event (possibly none), or fetches job details.
 */
using BelveRia.SDK.Models.Sse;

namespace BelveRia.SDK.Interfaces;

public interface ISseEventService : IDisposable
{
    void SetBearerToken(string token);

    IAsyncEnumerable<SseEvent> SubscribeAsync(string jobId, CancellationToken cancellationToken = default);

    Task<SseEvent?> WaitForCompletionAsync(string jobId, CancellationToken cancellationToken = default);

    Task<JobDetails> GetJobDetailsAsync(string jobId, CancellationToken cancellationToken = default);
}
