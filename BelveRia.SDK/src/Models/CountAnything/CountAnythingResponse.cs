/*
 * Submission reply: one ID for the bulk event stream and a list of string-to-string maps holding
 * per-file stream IDs.
 */
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.CountAnything;

public class CountAnythingResponse
{
    [JsonPropertyName("bulk_sse_id")]
    public string BulkSseId { get; set; } = string.Empty;

    [JsonPropertyName("file_sse_ids")]
    public List<Dictionary<string, string>> FileSseIds { get; set; } = new();
}
