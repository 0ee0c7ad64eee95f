using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.CountAnything;

/// <summary>
/// One match of the reference symbol on a plan image.
/// </summary>
public class CountAnythingPrediction
{
    /// <summary>
    /// Centre-based box (cx, cy, w, h) normalised to 0..1 of the plan image, the same form as the
    /// request's ref_coords.
    /// </summary>
    [JsonPropertyName("bbox")]
    public List<double> BBox { get; set; } = new();

    [JsonPropertyName("score")]
    public double Score { get; set; }

    /// <summary>
    /// Text read inside the match; only filled when the request asked for include_text.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
