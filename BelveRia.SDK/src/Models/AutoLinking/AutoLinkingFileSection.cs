/*
 * One section found by auto-linking, read from snake_case JSON, with an ID, name, number and
 * coordinates.
 */
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Represents a section result for auto-linking.
    /// </summary>
    public class AutoLinkingFileSection
    {
        /// <summary>
        /// The string fields default to empty rather than null when the JSON omits them.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("section_name")]
        public string SectionName { get; set; } = string.Empty;

        [JsonPropertyName("section_number")]
        public string SectionNumber { get; set; } = string.Empty;

        /// <summary>
        /// Starts as a new object, so it is non-null unless the JSON sends an explicit null.
        /// </summary>
        [JsonPropertyName("coordinates")]
        public AutoLinkingSectionCoordinates Coordinates { get; set; } = new();
    }
}
