/*
 * Auto-linking result payload: job ID, message and status, plus optional lists of section and
 * symbol results.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Response from getting auto-linking results.
    /// </summary>
    public class AutoLinkingResultResponse
    {
        /// <summary>
        /// Held as a string here, while the callback request and initiation response carry this ID
        /// as a Guid.
        /// </summary>
        [JsonPropertyName("async_job_id")]
        public string AsyncJobId { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public AutoLinkingProjectStatus Status { get; set; }

        /// <summary>
        /// Both lists stay null when the JSON lacks them, unlike the string fields, which default
        /// to empty.
        /// </summary>
        [JsonPropertyName("sections")]
        public List<AutoLinkingResultFileSections>? Sections { get; set; }

        [JsonPropertyName("symbols")]
        public List<AutoLinkingResultFileSymbols>? Symbols { get; set; }
    }
}
