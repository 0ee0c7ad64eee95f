using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Request for creating a new auto-linking job.
    /// </summary>
    public class AutoLinkingInitiationRequest
    {
        /// <summary>
        /// Caller-chosen id, echoed back in the initiation response.
        /// </summary>
        [JsonPropertyName("client_job_id")]
        public Guid ClientJobId { get; set; }

        /// <summary>
        /// Files to link. Empty by default, never null.
        /// </summary>
        [JsonPropertyName("file_id_list")]
        public List<AutoLinkingFileInfo> FileIdList { get; set; } = new();
    }
}
