using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Sections found on one file. ImageWidth and ImageHeight are the pixel size the service analysed;
    /// the coordinates themselves are normalised.
    /// </summary>
    public class AutoLinkingResultFileSections
    {
        [JsonPropertyName("file_id")]
        public string FileId { get; set; } = string.Empty;

        [JsonPropertyName("filename")]
        public string Filename { get; set; } = string.Empty;

        [JsonPropertyName("image_width")]
        public int ImageWidth { get; set; }

        [JsonPropertyName("image_height")]
        public int ImageHeight { get; set; }

        [JsonPropertyName("sections")]
        public List<AutoLinkingFileSection> Sections { get; set; } = new();
    }
}
