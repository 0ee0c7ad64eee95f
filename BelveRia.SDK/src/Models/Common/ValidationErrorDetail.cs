using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Common;

/// <summary>
/// One entry of a 422 body. Loc holds strings and indexes (for example ["body", "ref_coords", 2]),
/// so its items stay raw JSON.
/// </summary>
public class ValidationErrorDetail
{
    [JsonPropertyName("loc")]
    public List<JsonElement> Loc { get; set; } = new();

    [JsonPropertyName("msg")]
    public string Msg { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;
}
