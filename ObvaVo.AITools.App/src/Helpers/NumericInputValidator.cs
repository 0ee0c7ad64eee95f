namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Pure helpers for live keystroke validation of the interview's Length/
/// Width/Height boxes, kept here so the logic is unit-testable and each
/// numeric field's expectations live in one place.
/// </summary>
internal static class NumericInputValidator
{
    /// <summary>
    /// Returns whether <paramref name="existing"/> (the field's current
    /// text) with <paramref name="incoming"/> appended would still parse
    /// as a non-negative decimal (e.g. "10", "10.", "10.5"). Null or empty
    /// incoming text is always valid.
    /// </summary>
    public static bool IsValidCandidate(string existing, string incoming)
    {
        if (string.IsNullOrEmpty(incoming))
            return true;

        bool hasDot = existing.Contains('.');

        foreach (char c in incoming)
        {
            if (c == '.')
            {
                if (hasDot)
                    return false;

                hasDot = true;
                continue;
            }

            if (!char.IsDigit(c))
                return false;
        }

        return true;
    }
}
