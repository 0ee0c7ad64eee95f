using System.Text;
using System.Text.Json;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Shared validation constants and helpers for JWT-based entitlements.
/// 
/// Decodes JWT payload to extract user ID and plan tier,
/// validates Base64 padding, and normalizes feature parsing across the codebase.
/// </summary>
internal static class JwtEntitlementValidator
{
    // ── Feature validation ───────────────────────────────────────────

    public const string BelveRia = "BelveRia";
    public const string AutoLink = "AutoLink";
    public const string AutoCount = "AutoCount";
    public const string AutoName = "AutoName";
    public const string AutoScale = "AutoScale";
    public const string ChangeTakeoff = "ChangeTakeoff";
    public const string MultiPageTakeoff = "MultiPageTakeoff";

    /// <summary>
    /// Check if a feature is present in JWT features array.
    /// Case-insensitive comparison. Returns false on parse error.
    /// </summary>
    public static bool HasFeature(string jwt, string feature)
    {
        try
        {
            string? payloadJson = DecodePayloadJson(jwt);
            if (payloadJson == null)
                return false;

            using var doc = JsonDocument.Parse(payloadJson);

            if (!doc.RootElement.TryGetProperty("features", out var featuresElement))
                return false;

            if (featuresElement.ValueKind == JsonValueKind.Array)
            {
                return featuresElement.EnumerateArray()
                    .Any(f => f.GetString()?.Equals(feature, StringComparison.OrdinalIgnoreCase) ?? false);
            }
            else if (featuresElement.ValueKind == JsonValueKind.String)
            {
                return featuresElement.GetString()?.Equals(feature, StringComparison.OrdinalIgnoreCase) ?? false;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    // ── Subscription details extraction ──────────────────────────────

    /// <summary>
    /// Extract display name of subscription plan from JWT.
    /// Returns null if field missing or invalid.
    /// </summary>
    public static string? GetSubscriptionName(string jwt)
    {
        try
        {
            string? payloadJson = DecodePayloadJson(jwt);
            if (payloadJson == null)
                return null;

            using var doc = JsonDocument.Parse(payloadJson);

            if (doc.RootElement.TryGetProperty("subscription_name", out var nameElement)
                && nameElement.ValueKind == JsonValueKind.String)
            {
                return nameElement.GetString();
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Extract subscription rank (higher = better plan) from JWT.
    /// Returns 0 if field missing or invalid.
    /// </summary>
    public static int GetSubscriptionRank(string jwt)
    {
        try
        {
            string? payloadJson = DecodePayloadJson(jwt);
            if (payloadJson == null)
                return 0;

            using var doc = JsonDocument.Parse(payloadJson);

            if (doc.RootElement.TryGetProperty("subscription_rank", out var rankElement)
                && rankElement.ValueKind == JsonValueKind.Number
                && rankElement.TryGetInt32(out int rank))
            {
                return rank;
            }

            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Extract user ID from the JWT payload.
    /// Returns null if field missing or invalid.
    /// </summary>
    public static string? GetUserId(string jwt)
    {
        try
        {
            string? payloadJson = DecodePayloadJson(jwt);
            if (payloadJson == null)
                return null;

            using var doc = JsonDocument.Parse(payloadJson);

            // The user id is read from top-level "user_id", then "localId"
            if (doc.RootElement.TryGetProperty("user_id", out var userIdElement)
                && userIdElement.ValueKind == JsonValueKind.String)
            {
                return userIdElement.GetString();
            }

            if (doc.RootElement.TryGetProperty("localId", out var localIdElement)
                && localIdElement.ValueKind == JsonValueKind.String)
            {
                return localIdElement.GetString();
            }

            // Fallback: extract from "sub" (standard JWT subject)
            if (doc.RootElement.TryGetProperty("sub", out var subElement)
                && subElement.ValueKind == JsonValueKind.String)
            {
                return subElement.GetString();
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    // ── Private helpers ──────────────────────────────────────────────

    /// <summary>
    /// Decode JWT payload (second part) from Base64 URL-safe format to UTF-8 string JSON.
    /// Handles Base64 padding corrections. Returns null when the token has no payload part.
    /// </summary>
    private static string? DecodePayloadJson(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length < 2)
            return null;

        // Base64 URL decode: replace URL-safe chars, pad if needed
        string payloadPart = parts[1]
            .Replace('-', '+')
            .Replace('_', '/');

        // Add padding if needed (Base64 requires padding)
        switch (payloadPart.Length % 4)
        {
            case 2:
                payloadPart += "==";
                break;
            case 3:
                payloadPart += "=";
                break;
        }

        byte[] payloadBytes = Convert.FromBase64String(payloadPart);
        return Encoding.UTF8.GetString(payloadBytes);
    }
}
