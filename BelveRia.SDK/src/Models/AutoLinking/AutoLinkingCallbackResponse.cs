using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Response from completing/updating an auto-linking job.
    /// </summary>
    public class AutoLinkingCallbackResponse
    {
        /// <summary>
        /// Free-text reply. It is null when the server omits it.
        /// </summary>
        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
