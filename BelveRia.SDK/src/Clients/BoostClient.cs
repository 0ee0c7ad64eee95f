using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using BelveRia.SDK.Interfaces;
using BelveRia.SDK.Models.Auth;
using BelveRia.SDK.Models.AutoLinking;
using BelveRia.SDK.Models.Project;
using BelveRia.SDK.Models.UserTrial;

namespace BelveRia.SDK.Clients;

/// <summary>
/// <see cref="IBoostClient"/> over HTTP. Routes are relative to the API base address; bodies are
/// snake_case JSON; every request carries the token from <see cref="SetBearerToken"/>; a failed
/// reply throws <see cref="BelveRiaApiException"/> (a 422 with its validation details).
/// <list type="bullet">
/// <item>POST auth/token {client_type, user_id, client_secret} → AuthResponse</item>
/// <item>POST projects, multipart: "file" (the page image) and "options" (ProjectOptions JSON)
///   → {project_id, status, job_id?}; job_id (the event stream, equal to the project id) only
///   when options ask for use_sse_service</item>
/// <item>POST projects/by-file-id {file_id, options} → the same reply</item>
/// <item>GET projects/{id} → {project_id, status (Created|InProgress|Complete|Failed), error?}</item>
/// <item>GET projects/{id}/result → ProjectResult (404: no such project)</item>
/// <item>POST projects/{projectId}/images/{imageId}/predictions?page=N, body Prediction</item>
/// <item>GET users/{id}/trial and POST users/{id}/trial/extension → TrialInfo</item>
/// <item>POST auto-linking/jobs, body AutoLinkingInitiationRequest → AutoLinkingInitiationResponse</item>
/// <item>GET auto-linking/jobs/{asyncJobId} → AutoLinkingResultResponse</item>
/// <item>POST auto-linking/callback, body AutoLinkingCallbackRequest → AutoLinkingCallbackResponse</item>
/// </list>
/// </summary>
public sealed class BoostClient : IBoostClient
{
    private readonly ApiConnection _api;

    public BoostClient(string baseUrl) => _api = new ApiConnection(ApiConnection.CreateHttpClient(baseUrl));

    public void SetBearerToken(string token) => _api.SetBearerToken(token);

    public Task<AuthResponse> AuthenticateAsync(string clientType, string? userId = null, string? clientSecret = null, CancellationToken cancellationToken = default)
        => _api.PostJsonAsync<AuthResponse>("auth/token",
            new Dictionary<string, string?> { ["client_type"] = clientType, ["user_id"] = userId, ["client_secret"] = clientSecret },
            cancellationToken);

    public async Task<JsonDocument> CreateProjectAsync(string filePath, ProjectOptions? options = null, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        return await CreateProjectFromStreamAsync(stream, Path.GetFileName(filePath), options, cancellationToken).ConfigureAwait(false);
    }

    public Task<JsonDocument> CreateProjectFromStreamAsync(Stream stream, string fileName, ProjectOptions? options = null, CancellationToken cancellationToken = default)
    {
        var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(fileName).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg");
        var form = new MultipartFormDataContent { { file, "file", fileName } };
        if (options != null)
            form.Add(new StringContent(JsonSerializer.Serialize(options, ApiConnection.JsonOptions)), "options");
        return _api.SendAsync<JsonDocument>(HttpMethod.Post, "projects", form, cancellationToken);
    }

    public Task<JsonDocument> CreateProjectByFileIdAsync(string fileId, ProjectOptions? options = null, CancellationToken cancellationToken = default)
        => _api.PostJsonAsync<JsonDocument>("projects/by-file-id",
            new Dictionary<string, object?> { ["file_id"] = fileId, ["options"] = options }, cancellationToken);

    public Task<JsonDocument> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
        => _api.GetAsync<JsonDocument>($"projects/{projectId}", cancellationToken);

    /// <summary>
    /// Null when the API knows no such project (404); other failures throw.
    /// </summary>
    public async Task<ProjectResult?> GetProjectResultAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _api.GetAsync<ProjectResult>($"projects/{projectId}/result", cancellationToken).ConfigureAwait(false);
        }
        catch (BelveRiaApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public Task PostCocoAiCallbackAsync(string projectId, string imageId, Prediction prediction, int page = 0, CancellationToken cancellationToken = default)
        => _api.PostJsonAsync<JsonDocument>(
            $"projects/{Uri.EscapeDataString(projectId)}/images/{Uri.EscapeDataString(imageId)}/predictions?page={page}",
            prediction, cancellationToken);

    public Task<TrialInfo> GetTrialInfoAsync(Guid userId, CancellationToken cancellationToken = default)
        => _api.GetAsync<TrialInfo>($"users/{userId}/trial", cancellationToken);

    public Task<TrialInfo> ApplyTrialExtensionAsync(Guid userId, CancellationToken cancellationToken = default)
        => _api.SendAsync<TrialInfo>(HttpMethod.Post, $"users/{userId}/trial/extension", null, cancellationToken);

    public Task<AutoLinkingInitiationResponse> CreateAutoLinkingJobAsync(AutoLinkingInitiationRequest request, CancellationToken cancellationToken = default)
        => _api.PostJsonAsync<AutoLinkingInitiationResponse>("auto-linking/jobs", request, cancellationToken);

    public Task<AutoLinkingResultResponse> GetAutoLinkingResultsAsync(string asyncJobId, CancellationToken cancellationToken = default)
        => _api.GetAsync<AutoLinkingResultResponse>($"auto-linking/jobs/{Uri.EscapeDataString(asyncJobId)}", cancellationToken);

    public Task<AutoLinkingCallbackResponse> PostAutoLinkingCallbackAsync(AutoLinkingCallbackRequest request, CancellationToken cancellationToken = default)
        => _api.PostJsonAsync<AutoLinkingCallbackResponse>("auto-linking/callback", request, cancellationToken);

    public void Dispose() => _api.Dispose();
}
