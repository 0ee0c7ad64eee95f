using BelveRia.SDK.Interfaces;
using BelveRia.SDK.Models.CountAnything;

namespace BelveRia.SDK.Clients;

/// <summary>
/// <see cref="ICountAnythingClient"/> over HTTP: POST count-anything with a CountAnythingRequest,
/// whose plan_imgs and ref_img are file service ids of uploaded images (the plans to search and
/// the reference crop) and whose ref_coords is the reference box (cx, cy, w, h) normalised to the
/// page the crop came from. The reply names the event streams (jobs/{id}/events, see
/// <see cref="SseEventService"/>): bulk_sse_id for the batch and one {plan image id: stream id}
/// entry per plan image, in request order; each file's result event carries its
/// CountAnythingChildResult, the batch's carries all of them. Bearer token and errors as in
/// <see cref="BoostClient"/>.
/// </summary>
public sealed class CountAnythingClient : ICountAnythingClient
{
    private readonly ApiConnection _api;

    public CountAnythingClient(string baseUrl) => _api = new ApiConnection(ApiConnection.CreateHttpClient(baseUrl));

    public void SetBearerToken(string token) => _api.SetBearerToken(token);

    public Task<CountAnythingResponse> SubmitAsync(CountAnythingRequest request, CancellationToken cancellationToken = default)
        => _api.PostJsonAsync<CountAnythingResponse>("count-anything", request, cancellationToken);

    public void Dispose() => _api.Dispose();
}
