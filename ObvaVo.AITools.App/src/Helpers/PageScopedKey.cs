namespace ObvaVo.AITools.App.Helpers;

/// <summary>Cross-page canonical keys for assembly aggregation and legend merge.</summary>
internal static class PageScopedKey {

    /// <summary>
    /// A control character that will not appear in ordinary keys, so page and local key cannot run
    /// into each other.
    /// </summary>
    private const char Separator = '\u0001';

    /// <summary>
    /// Null becomes empty, and trimming plus upper-casing make keys differing only in case or
    /// surrounding spaces equal.
    /// </summary>
    public static string Compose(string pageGuid, string localKey) =>
        $"{(pageGuid ?? string.Empty).Trim().ToUpperInvariant()}{Separator}{(localKey ?? string.Empty).Trim().ToUpperInvariant()}";
}
