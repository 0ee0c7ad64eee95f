using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Common;

/// <summary>
/// A point in page space normalised to 0..1 of the image width (X) and height (Y), so it maps
/// onto any rendering of the page by scaling.
/// </summary>
public class Vector
{
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }
}
