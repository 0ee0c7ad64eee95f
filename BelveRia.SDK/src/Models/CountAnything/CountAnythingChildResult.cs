/*
 * Per-image count-anything result read from JSON, tolerant of unknown fields and of numbers sent
 * as strings.
 */
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.CountAnything;

/// <summary>
/// Skip ignores JSON members with no matching property instead of failing; AllowReadingFromString
/// accepts quoted numbers, so "12" reads into PredictionsCount as 12.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public class CountAnythingChildResult
{
    [JsonPropertyName("image_name")]
    public string ImageName { get; set; } = string.Empty;

    /// <summary>
    /// Free text here, not the JobStatus enum.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("predictions_count")]
    public int PredictionsCount { get; set; }

    [JsonPropertyName("predictions")]
    public List<CountAnythingPrediction> Predictions { get; set; } = new();

    [JsonPropertyName("processing_time")]
    public double ProcessingTime { get; set; }

    [JsonPropertyName("batch_id")]
    public string? BatchId { get; set; }

    [JsonPropertyName("job_id")]
    public string? JobId { get; set; }

    /// <summary>
    /// Kept as the raw string; no date parsing is done.
    /// </summary>
    [JsonPropertyName("processed_at")]
    public string? ProcessedAt { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
