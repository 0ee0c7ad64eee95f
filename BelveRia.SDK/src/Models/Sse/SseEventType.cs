/*
 * Three kinds of event; unlike JobStatus, this enum has no string converter attached.
 */
namespace BelveRia.SDK.Models.Sse;

public enum SseEventType
{
    Progress,
    Result,
    Error
}
