/*
 * JSON body with snake_case keys that reports an auto-linking job's outcome: its async job ID, an
 * upload path, a status and optional failure details.
 */
using System;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Request for completing/updating an auto-linking job.
    /// </summary>
    public class AutoLinkingCallbackRequest
    {
        [JsonPropertyName("async_job_id")]
        public Guid AsyncJobId { get; set; }

        [JsonPropertyName("upload_path")]
        public string? UploadPath { get; set; }

        /// <summary>
        /// Written as the member name, such as COMPLETED, through the converter on
        /// AutoLinkingProjectStatus.
        /// </summary>
        [JsonPropertyName("status")]
        public AutoLinkingProjectStatus Status { get; set; }

        [JsonPropertyName("failure_details")]
        public FailureDetails? FailureDetails { get; set; }
    }
}
