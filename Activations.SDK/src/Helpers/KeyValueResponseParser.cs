/*
 * Turns a plain-text reply made of key=value lines into a typed license result or a typed
 * deactivation result. Both public parsers first call ParseFields, which builds a case-insensitive
 * dictionary. They then read known keys from that dictionary and keep the whole dictionary as
 * RawFields.
 */
using System;
using System.Collections.Generic;
using Activations.SDK.Models;

namespace Activations.SDK.Helpers;

public static class KeyValueResponseParser
{
    public static LicensesResponse Parse(string responseText)
    {
        var fields = ParseFields(responseText);

        // A SubscriptionRank that is missing or not a number leaves the rank at 0, because
        // TryParse also writes 0 when it fails.
        var subscriptionRank = 0;
        if (fields.TryGetValue("SubscriptionRank", out var rankStr))
        {
            int.TryParse(rankStr, out subscriptionRank);
        }

        // The flags are true only for the exact value "1", so "true" or "01" read as false; a
        // missing string key gives null.
        return new LicensesResponse
        {
            Success = fields.TryGetValue("Success", out var s) && s == "1",
            BoostEnabled = fields.TryGetValue("BoostEnabled", out var b) && b == "1",
            BoostSessionToken = fields.GetValueOrDefault("BoostSessionToken"),
            BoostApiUrl = fields.GetValueOrDefault("BoostApiUrl"),
            Edition = fields.GetValueOrDefault("Edition"),
            UnlockCode = fields.GetValueOrDefault("UnlockCode"),
            SubscriptionName = fields.GetValueOrDefault("SubscriptionName"),
            SubscriptionRank = subscriptionRank,
            Message = fields.GetValueOrDefault("Message"),
            RawFields = fields
        };
    }

    public static DeactivationResponse ParseDeactivation(string responseText)
    {
        var fields = ParseFields(responseText);

        return new DeactivationResponse
        {
            Success = fields.TryGetValue("Success", out var s) && s == "1",
            Message = fields.GetValueOrDefault("Message"),
            ManualDeactivationCode = fields.GetValueOrDefault("ManualDeactivationCode"),
            RawFields = fields
        };
    }

    private static Dictionary<string, string> ParseFields(string responseText)
    {
        // Keys match regardless of case, so "success=1" and "Success=1" fill the same entry.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(responseText))
        {
            return fields;
        }

        // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF line endings.
        var lines = responseText.Split('\n');
        foreach (var line in lines)
        {
            var trimmed = line.TrimEnd('\r').Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                continue;
            }

            var idx = trimmed.IndexOf('=');
            // Lines with no '=' or with nothing before it are skipped; for example, "=x" gives idx
            // 0 and is dropped.
            if (idx <= 0)
            {
                continue;
            }

            var key = trimmed[..idx].Trim();
            // Only the first '=' splits the line, so "Message=a=b" gives the value "a=b".
            var value = trimmed[(idx + 1)..].Trim();
            // When a key is repeated, the last value wins.
            fields[key] = value;
        }

        return fields;
    }
}
