using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FileService.SDK.Interfaces;
using FileService.SDK.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FileService.SDK.Services;

/// <summary>
/// HTTP client of the file service: <c>POST files</c> (multipart field "file") stores a file and
/// answers its details, <c>GET files/{id}</c> answers them later (404 when gone). The scan verdict
/// shows in the details' scan status, so waiting for it polls the details. The token travels on
/// each request rather than in the shared default headers, so concurrent calls never race on them.
/// </summary>
public class FileServiceClient : IFileServiceClient, IDisposable
{
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly HttpClient _httpClient;
    private readonly ILogger<FileServiceClient> _logger;
    private volatile string? _token;

    public FileServiceClient(string baseUrl, ILogger<FileServiceClient>? logger = null)
    {
        // The trailing slash keeps the base URL's last path segment when routes are resolved against it.
        _httpClient = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        _logger = logger ?? NullLogger<FileServiceClient>.Instance;
    }

    public void SetBearerToken(string token) => _token = token;

    public async Task<FileDetails?> GetFileDetailsAsync(string fileId)
    {
        using var request = Request(HttpMethod.Get, $"files/{Uri.EscapeDataString(fileId)}");
        using var response = await _httpClient.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<FileDetails>();
    }

    public async Task<string> UploadFileAsync(string filePath)
    {
        await using var file = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent
        {
            { new StreamContent(file), "file", Path.GetFileName(filePath) }
        };
        using var request = Request(HttpMethod.Post, "files");
        request.Content = content;
        using var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response);
        var details = await response.Content.ReadFromJsonAsync<FileDetails>()
            ?? throw new HttpRequestException("File service answered an upload with an empty body.");
        _logger.LogDebug("Uploaded {File} as {FileId}", filePath, details.Id);
        return details.Id;
    }

    public async Task<bool> WaitForCleanAsync(string fileId)
    {
        var deadline = DateTime.UtcNow + ScanTimeout;
        while (true)
        {
            var details = await GetFileDetailsAsync(fileId)
                ?? throw new InvalidOperationException($"File {fileId} is not known to the file service.");
            if (details.ScanStatus != FileDetails.ScanPending)
            {
                _logger.LogDebug("Scan of {FileId}: {Status}", fileId, details.ScanStatus);
                return details.ScanStatus == FileDetails.ScanClean;
            }
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"The virus scan of file {fileId} gave no verdict within {ScanTimeout}.");
            await Task.Delay(PollInterval);
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string route)
    {
        var request = new HttpRequestMessage(method, route);
        if (!string.IsNullOrEmpty(_token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return request;
    }

    /// <summary>The service's own explanation travels in the exception message.</summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"File service request failed with status {(int)response.StatusCode} {response.StatusCode}: {body}",
                null, response.StatusCode);
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
