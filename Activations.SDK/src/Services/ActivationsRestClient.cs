/*
 * Sends encrypted activation and deactivation requests as multipart forms to two relative
 * endpoints and parses the plain-text replies. Each call builds its form and posts it through the
 * one HttpClient. EnsureSuccessAsync turns a non-success status into an exception, and only then
 * is the body handed to KeyValueResponseParser. The client disposes the HttpClient only if it
 * created that HttpClient itself.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Activations.SDK.Helpers;
using Activations.SDK.Interfaces;
using Activations.SDK.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Activations.SDK.Services;

public class ActivationsRestClient : IActivationsClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ActivationsRestClient> _logger;
    /// <summary>
    /// True only when the constructor created the HttpClient; Dispose checks it so that an injected
    /// client stays usable by whoever owns it.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public ActivationsRestClient(string baseUrl, HttpClient? httpClient = null, ILogger<ActivationsRestClient>? logger = null)
    {
        _ownsHttpClient = httpClient == null;
        _httpClient = httpClient ?? new HttpClient();
        _httpClient.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        _logger = logger ?? NullLogger<ActivationsRestClient>.Instance;
    }

    public async Task<LicensesResponse> LicensesAsync(EncryptedLicensesRequest request, CancellationToken cancellationToken = default)
    {
        // Only the edition is logged, so no encrypted request value is written to the log.
        _logger.LogDebug("Sending encrypted licenses request for edition {Edition}", request.Edition);

        using var content = new MultipartFormDataContent
        {
            { new StringContent(request.EncryptedCustomer), "EncryptedCustomer" },
            { new StringContent(request.EncryptedPin), "EncryptedPin" },
            { new StringContent(request.ComputerID), "ComputerID" },
            { new StringContent(request.Version), "Version" },
            { new StringContent(request.Edition), "Edition" }
        };

        // ComputerName is added only when non-empty, so null and "" both leave the part out.
        if (!string.IsNullOrEmpty(request.ComputerName))
        {
            content.Add(new StringContent(request.ComputerName), "ComputerName");
        }

        var response = await _httpClient.PostAsync("activate/encrypted/licenses", content, cancellationToken);
        // The status is checked before the body is read, so a failed call never reaches the
        // parser.
        await EnsureSuccessAsync(response, cancellationToken);

        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogDebug("Licenses response received, parsing key=value format");
        return KeyValueResponseParser.Parse(responseText);
    }

    public async Task<DeactivationResponse> DeactivateLicensesAsync(EncryptedDeactivationLicensesRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Sending encrypted deactivation request");

        using var content = new MultipartFormDataContent
        {
            { new StringContent(request.EncryptedCustomer), "EncryptedCustomer" },
            { new StringContent(request.EncryptedPin), "EncryptedPin" },
            { new StringContent(request.ComputerID), "ComputerID" },
            { new StringContent(request.Version), "Version" },
            { new StringContent(request.EncryptedUnlockCode), "EncryptedUnlockCode" }
        };

        // The optional deactivation fields are left out when null or empty.
        if (!string.IsNullOrEmpty(request.Edition))
        {
            content.Add(new StringContent(request.Edition), "Edition");
        }

        if (!string.IsNullOrEmpty(request.Date))
        {
            content.Add(new StringContent(request.Date), "Date");
        }

        var response = await _httpClient.PostAsync("deactivate/encrypted/licenses", content, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);

        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogDebug("Deactivation response received, parsing key=value format");
        return KeyValueResponseParser.ParseDeactivation(responseText);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            // The server's error body is put into the exception message so the caller can see the
            // reason for the failure.
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Activations request failed with status {(int)response.StatusCode} {response.StatusCode}: {errorBody}");
        }
    }

    public void Dispose()
    {
        // An injected HttpClient is left open because its lifetime belongs to the caller.
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }

        GC.SuppressFinalize(this);
    }
}
