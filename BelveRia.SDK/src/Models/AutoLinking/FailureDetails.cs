/*
 * Lists of symbol and section failures sent inside an auto-linking callback; either list is null
 * when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.AutoLinking
{
    /// <summary>
    /// Failure details for async processing.
    /// </summary>
    public class FailureDetails
    {
        [JsonPropertyName("symbol_failures")]
        public List<SymbolProcessingData>? SymbolFailures { get; set; }

        [JsonPropertyName("section_failures")]
        public List<SectionProcessingData>? SectionFailures { get; set; }
    }
}
