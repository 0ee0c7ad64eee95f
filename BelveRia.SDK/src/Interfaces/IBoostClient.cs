using BelveRia.SDK.Models.Auth;
using BelveRia.SDK.Models.Project;
using BelveRia.SDK.Models.UserTrial;
using BelveRia.SDK.Models.AutoLinking;
using System.Text.Json;

namespace BelveRia.SDK.Interfaces
{
    /// <summary>
    /// Interface for interacting with the BelveRia API.
    /// </summary>
    public interface IBoostClient : IDisposable
    {
        /// <summary>
        /// Sets the bearer token.
        /// </summary>
        /// <param name="token">The bearer token to use for authentication.</param>
        void SetBearerToken(string token);

        /// <summary>
        /// Authenticates with the BelveRia API and obtains a bearer token.
        /// </summary>
        Task<AuthResponse> AuthenticateAsync(string clientType, string? userId = null, string? clientSecret = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates a project by uploading a file.
        /// </summary>
        Task<JsonDocument> CreateProjectAsync(string filePath, ProjectOptions? options = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates a project by sending a file stream.
        /// </summary>
        Task<JsonDocument> CreateProjectFromStreamAsync(Stream stream, string fileName, ProjectOptions? options = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates a project using an existing file ID.
        /// </summary>
        Task<JsonDocument> CreateProjectByFileIdAsync(string fileId, ProjectOptions? options = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Retrieves project details by project ID.
        /// </summary>
        Task<JsonDocument> GetProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the result of a project.
        /// </summary>
        Task<ProjectResult?> GetProjectResultAsync(Guid projectId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends a callback to indicate completed processing.
        /// </summary>
        Task PostCocoAiCallbackAsync(string projectId, string imageId, Prediction prediction, int page = 0, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets information about user trials.
        /// </summary>
        Task<TrialInfo> GetTrialInfoAsync(Guid userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Applies trial extension for a user.
        /// </summary>
        Task<TrialInfo> ApplyTrialExtensionAsync(Guid userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates an auto-linking job.
        /// </summary>
        Task<AutoLinkingInitiationResponse> CreateAutoLinkingJobAsync(AutoLinkingInitiationRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets auto-linking results.
        /// </summary>
        Task<AutoLinkingResultResponse> GetAutoLinkingResultsAsync(string asyncJobId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Posts auto-linking callback.
        /// </summary>
        Task<AutoLinkingCallbackResponse> PostAutoLinkingCallbackAsync(AutoLinkingCallbackRequest request, CancellationToken cancellationToken = default);
    }
}
