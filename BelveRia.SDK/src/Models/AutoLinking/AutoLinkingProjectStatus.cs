using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Processing status of an auto-linking job.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AutoLinkingProjectStatus
    {
        /// <summary>
        /// Serialized by name. PARTIAL is distinct from both COMPLETED and FAILED.
        /// </summary>
        PROCESSING,
        PARTIAL,
        COMPLETED,
        FAILED
    }
}
