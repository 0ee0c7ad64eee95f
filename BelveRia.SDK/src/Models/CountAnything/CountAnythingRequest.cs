/*
 * Body for a count-anything submission: plan images, one reference image with its coordinates, and
 * a flag to include text.
 */
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.CountAnything;

public class CountAnythingRequest
{
    [JsonPropertyName("plan_imgs")]
    public List<string> PlanImages { get; set; } = new();

    [JsonPropertyName("ref_img")]
    public string ReferenceImage { get; set; } = string.Empty;

    /// <summary>
    /// A flat list of numbers whose length and order are not checked here.
    /// </summary>
    [JsonPropertyName("ref_coords")]
    public List<double> ReferenceCoords { get; set; } = new();

    [JsonPropertyName("include_text")]
    public bool IncludeText { get; set; }
}
