using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// One file of an auto-linking job: a file service id plus the sheet it shows, which symbols on
    /// other sheets name in their page links.
    /// </summary>
    public class AutoLinkingFileInfo
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("sheet_name")]
        public string SheetName { get; set; } = string.Empty;

        [JsonPropertyName("sheet_number")]
        public string SheetNumber { get; set; } = string.Empty;
    }
}
