using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Sse;

/// <summary>
/// A snapshot of a job: where it stands now and, once finished, its result or error.
/// </summary>
public class JobDetails
{
    [JsonPropertyName("job_id")]
    public string JobId { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public JobStatus Status { get; set; }

    [JsonPropertyName("progress")]
    public double Progress { get; set; }

    [JsonPropertyName("result")]
    public JsonElement? Result { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; set; }
}
