/*
 * Parsed activation result. Strings stay null when the reply lacks their key, SubscriptionRank
 * falls back to 0, and RawFields keeps every received pair, including keys not mapped here.
 */
using System.Collections.Generic;

namespace Activations.SDK.Models;

public class LicensesResponse
{
    public bool Success { get; init; }

    public bool BoostEnabled { get; init; }

    public string? BoostSessionToken { get; init; }

    public string? BoostApiUrl { get; init; }

    public string? Edition { get; init; }

    public string? UnlockCode { get; init; }

    public string? SubscriptionName { get; init; }

    public int SubscriptionRank { get; init; }

    public string? Message { get; init; }

    public Dictionary<string, string> RawFields { get; init; } = new();
}
