/*
 * Job states, read and written as their member names, such as IN_PROGRESS.
 */
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Sse;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobStatus
{
    IN_PROGRESS,
    COMPLETED,
    FAILED,
    ABORTED
}
