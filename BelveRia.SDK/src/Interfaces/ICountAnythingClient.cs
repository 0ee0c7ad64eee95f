/*
 * Declares a disposable client that takes a bearer token and submits count-anything requests
 * asynchronously.
 */
using BelveRia.SDK.Models.CountAnything;

namespace BelveRia.SDK.Interfaces;

public interface ICountAnythingClient : IDisposable
{
    void SetBearerToken(string token);

    Task<CountAnythingResponse> SubmitAsync(CountAnythingRequest request, CancellationToken cancellationToken = default);
}
