/*
 * One symbol found by auto-linking, read from snake_case JSON, with an ID, coordinates and links
 * to a section and a page.
 */
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Represents a symbol result for auto-linking.
    /// </summary>
    public class AutoLinkingSymbol
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("coordinates")]
        public AutoLinkingSymbolCoordinates Coordinates { get; set; } = new();

        /// <summary>
        /// Both link fields default to empty strings, so a missing link reads as empty, not null.
        /// </summary>
        [JsonPropertyName("section_link")]
        public string SectionLink { get; set; } = string.Empty;

        [JsonPropertyName("page_link")]
        public string PageLink { get; set; } = string.Empty;
    }
}
