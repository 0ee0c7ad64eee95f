/*
 * Parsed deactivation result. RawFields holds every received pair, including keys that have no
 * typed property.
 */
using System.Collections.Generic;

namespace Activations.SDK.Models;

public class DeactivationResponse
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public string? ManualDeactivationCode { get; init; }

    public Dictionary<string, string> RawFields { get; init; } = new();
}
