using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Sse;

/// <summary>
/// One server-sent event of a job. EventType comes from the frame's "event:" name, not from the
/// JSON, which fills the rest.
/// </summary>
public class SseEvent
{
    [JsonIgnore]
    public SseEventType EventType { get; set; }

    [JsonPropertyName("job_id")]
    public string JobId { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public JobStatus Status { get; set; }

    /// <summary>
    /// Percent done, 0..100.
    /// </summary>
    [JsonPropertyName("progress")]
    public double Progress { get; set; }

    /// <summary>
    /// Progress text, or the failure reason on an error event.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// The job's payload on a result event (or a partial one on progress); its shape depends on
    /// the job kind.
    /// </summary>
    [JsonPropertyName("data")]
    public JsonElement? Data { get; set; }
}
