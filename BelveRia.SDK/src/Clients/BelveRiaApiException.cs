using System.Net;
using BelveRia.SDK.Models.Common;

namespace BelveRia.SDK.Clients;

/// <summary>
/// A non-success reply of the BelveRia API. A 422 carries the parsed validation body, and its
/// entries are spelled out in the message so a logged or shown error says what was rejected.
/// </summary>
public class BelveRiaApiException : HttpRequestException
{
    public BelveRiaApiException(string message, HttpStatusCode statusCode, HttpValidationError? validationError = null)
        : base(message, null, statusCode)
    {
        ValidationError = validationError;
    }

    /// <summary>
    /// The 422 body; null for other statuses or when the body was not a validation error.
    /// </summary>
    public HttpValidationError? ValidationError { get; }
}
