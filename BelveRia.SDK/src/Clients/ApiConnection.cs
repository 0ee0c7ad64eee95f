/*
 * Wraps one HttpClient for the SDK's clients. Request builds each message and adds the bearer
 * header from the stored token, so a token set later only affects requests built after it.
 * SendAsync sends the message and turns any non-success reply into an exception. The generic
 * SendAsync chains Request, SendAsync and ReadAsync, and GetAsync and PostJsonAsync are shortcuts
 * over it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BelveRia.SDK.Models.Common;

namespace BelveRia.SDK.Clients;

/// <summary>
/// The HTTP plumbing the three clients share: relative routes against one base address, the
/// bearer token on every request, System.Text.Json bodies and errors turned into
/// <see cref="BelveRiaApiException"/>.
/// </summary>
internal sealed class ApiConnection : IDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase for any member
    /// without a JsonPropertyName.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private string? _token;

    internal ApiConnection(HttpClient http) => _http = http;

    /// <summary>
    /// A base URL without a trailing slash would drop its last path segment when routes are
    /// resolved against it, so one is added.
    /// </summary>
    internal static HttpClient CreateHttpClient(string baseUrl, TimeSpan? timeout = null)
    {
        var http = new HttpClient { BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/") };
        // With no timeout given, the HttpClient keeps its default timeout.
        if (timeout is { } t) http.Timeout = t;
        return http;
    }

    internal void SetBearerToken(string token) => _token = token;

    internal HttpRequestMessage Request(HttpMethod method, string route, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, route) { Content = content };
        // A null or empty token sends no Authorization header.
        if (!string.IsNullOrEmpty(_token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return request;
    }

    internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // With ResponseHeadersRead, streaming callers can read the body as it arrives.
        var response = await _http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A failed response is disposed once its body has been read into the exception; a
            // successful one belongs to the caller, who must dispose it.
            using (response)
                throw await ToExceptionAsync(request, response, cancellationToken).ConfigureAwait(false);
        }
        return response;
    }

    internal async Task<T> SendAsync<T>(HttpMethod method, string route, HttpContent? content, CancellationToken cancellationToken)
    {
        // Disposing the request also disposes its content.
        using var request = Request(method, route, content);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    internal Task<T> GetAsync<T>(string route, CancellationToken cancellationToken)
        => SendAsync<T>(HttpMethod.Get, route, null, cancellationToken);

    /// <summary>
    /// body.GetType() serialises the runtime type, so a dictionary or model writes all of its
    /// members.
    /// </summary>
    internal Task<T> PostJsonAsync<T>(string route, object body, CancellationToken cancellationToken)
        => SendAsync<T>(HttpMethod.Post, route, JsonContent.Create(body, body.GetType(), options: JsonOptions), cancellationToken);

    internal static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
        // A literal JSON null body deserialises to null, and that is raised here with the success
        // status.
        return value ?? throw new BelveRiaApiException(
            $"BelveRia API returned an empty body for {response.RequestMessage?.RequestUri}", response.StatusCode);
    }

    private static async Task<BelveRiaApiException> ToExceptionAsync(HttpRequestMessage request, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var prefix = $"BelveRia API {request.Method} {request.RequestUri} failed with {(int)response.StatusCode} {response.ReasonPhrase}";

        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            HttpValidationError? validation = null;
            // A 422 body that is not a validation error falls through to the plain message below.
            try { validation = JsonSerializer.Deserialize<HttpValidationError>(body, JsonOptions); }
            catch (JsonException) { }

            if (validation?.Detail is { Count: > 0 } details)
            {
                // For example, loc ["body", "ref_coords", 2] with msg "bad" becomes
                // "body.ref_coords.2: bad".
                var lines = details.Select(d => $"{string.Join('.', d.Loc.Select(l => l.ToString()))}: {d.Msg}");
                return new BelveRiaApiException($"{prefix}: {string.Join("; ", lines)}", response.StatusCode, validation);
            }
        }

        // When the body is blank, the message is only the method, URI and status.
        return new BelveRiaApiException(string.IsNullOrWhiteSpace(body) ? prefix : $"{prefix}: {body}", response.StatusCode);
    }

    public void Dispose() => _http.Dispose();
}
