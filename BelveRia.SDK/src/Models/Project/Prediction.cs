using System.Text.Json.Serialization;
using BelveRia.SDK.Models.Common;

namespace BelveRia.SDK.Models.Project;

/// <summary>
/// One detected shape on a page. Points are normalised 0..1 of the image: a closed polygon for
/// areas, ceilings and windows, a polyline for linear kinds, and a single centre point for counts.
/// </summary>
public class Prediction
{
    [JsonPropertyName("process_type")]
    public ProcessType ProcessType { get; set; }

    [JsonPropertyName("points")]
    public List<Vector> Points { get; set; } = new();

    /// <summary>
    /// Holes cut out of an area polygon, each a polygon of its own. Empty when there are none.
    /// </summary>
    [JsonPropertyName("backouts")]
    public List<List<Vector>> Backouts { get; set; } = new();

    /// <summary>
    /// Rotation in degrees of a count symbol or window; null when the shape has none.
    /// </summary>
    [JsonPropertyName("rotation")]
    public double? Rotation { get; set; }

    /// <summary>
    /// What the shape is (for example "Door" or "Sink" for a count): counts are matched against the
    /// count names the user picked, and wall and window items are named from it too.
    /// </summary>
    [JsonPropertyName("label")]
    public string? Label { get; set; }
}
