using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Cross-reference symbols found on one file, with the pixel size the service analysed.
    /// </summary>
    public class AutoLinkingResultFileSymbols
    {
        [JsonPropertyName("file_id")]
        public string FileId { get; set; } = string.Empty;

        [JsonPropertyName("filename")]
        public string Filename { get; set; } = string.Empty;

        [JsonPropertyName("image_width")]
        public int ImageWidth { get; set; }

        [JsonPropertyName("image_height")]
        public int ImageHeight { get; set; }

        [JsonPropertyName("symbols")]
        public List<AutoLinkingSymbol> Symbols { get; set; } = new();
    }
}
