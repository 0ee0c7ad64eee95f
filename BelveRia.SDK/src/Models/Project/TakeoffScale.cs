/*
 * Reads scale information sent with either camelCase or snake_case keys, each pair of properties
 * sharing one backing field. The camelCase setter always overwrites, while the snake_case setter
 * writes only when the field is still null, so when both keys carry values the camelCase one wins
 * in either order. Keys not mapped land in ExtensionData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Project;

/// <summary>
/// Represents scale information of a certain document
/// </summary>
public class TakeoffScale
{
    /// <summary>
    /// Each field is written by both a camelCase and a snake_case property, so on serialization
    /// each value appears under both key spellings.
    /// </summary>
    private double? _floatValue;
    private bool? _isMetric;
    private string? _scale;
    private string? _sanityCheck;

    [JsonPropertyName("floatValue")]
    public double? FloatValue
    {
        get => _floatValue;
        set => _floatValue = value;
    }

    [JsonPropertyName("float_value")]
    public double? FloatValueSnake
    {
        get => _floatValue;
        // Example: float_value 2.5 then floatValue 3.0 ends at 3.0, and the reverse order also
        // ends at 3.0 because this setter skips once the field is set.
        set { if (_floatValue == null) _floatValue = value; }
    }

    [JsonPropertyName("isMetric")]
    public bool? IsMetric
    {
        get => _isMetric;
        set => _isMetric = value;
    }

    [JsonPropertyName("is_metric")]
    public bool? IsMetricSnake
    {
        get => _isMetric;
        set { if (_isMetric == null) _isMetric = value; }
    }

    [JsonPropertyName("scale")]
    public string? Scale
    {
        get => _scale;
        set => _scale = value;
    }

    /// <summary>
    /// Feeds the same field as scale, so reading either property returns the same text.
    /// </summary>
    [JsonPropertyName("raw_string")]
    public string? RawString
    {
        get => _scale;
        set { if (_scale == null) _scale = value; }
    }

    [JsonPropertyName("sanityCheck")]
    public string? SanityCheck
    {
        get => _sanityCheck;
        set => _sanityCheck = value;
    }

    [JsonPropertyName("sanity_check")]
    public string? SanityCheckSnake
    {
        get => _sanityCheck;
        set { if (_sanityCheck == null) _sanityCheck = value; }
    }

    /// <summary>
    /// Collects any JSON keys not matched by the properties above.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
