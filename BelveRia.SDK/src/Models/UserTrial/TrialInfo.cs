using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.UserTrial;

/// <summary>
/// A user's trial state as the API reports it.
/// </summary>
public class TrialInfo
{
    [JsonPropertyName("user_id")]
    public Guid UserId { get; set; }

    [JsonPropertyName("is_active")]
    public bool IsActive { get; set; }

    /// <summary>
    /// Null when the user has no trial.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; set; }
}
