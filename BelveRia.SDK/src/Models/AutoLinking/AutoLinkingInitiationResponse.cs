/*
 * Reply to starting an auto-linking job, echoing the caller's job ID with the service's async job
 * ID and a message.
 */
using System;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Response from initiating auto-linking processing.
    /// </summary>
    public class AutoLinkingInitiationResponse
    {
        [JsonPropertyName("client_job_id")]
        public Guid ClientJobId { get; set; }

        /// <summary>
        /// Nullable, so it stays null when the reply carries no async job ID.
        /// </summary>
        [JsonPropertyName("async_job_id")]
        public Guid? AsyncJobId { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
