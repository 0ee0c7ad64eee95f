/*
 * Validation error body whose detail list is null when the JSON lacks it.
 */
using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Common;

public class HttpValidationError
{
    [JsonPropertyName("detail")]
    public List<ValidationErrorDetail>? Detail { get; set; }
}
