using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Auth;

/// <summary>
/// Token issued by the API's auth route; AccessToken is what SetBearerToken takes.
/// </summary>
public class AuthResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = string.Empty;

    /// <summary>
    /// Lifetime in seconds; zero when the server gives none.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}
