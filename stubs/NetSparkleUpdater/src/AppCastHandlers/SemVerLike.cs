// Stand-in for NetSparkleUpdater.AppCastHandlers.SemVerLike (the NetSparkleUpdater package is not served here).
namespace NetSparkleUpdater.AppCastHandlers;

/// <summary>
/// A version split into its numeric part and its suffixes ("-beta.1", "+build"), kept as written so
/// that ToString gives back the original text.
/// </summary>
public class SemVerLike
{
    private string Version { get; }
    private string AllSuffixes { get; }

    private SemVerLike(string? version, string? allSuffixes)
    {
        Version = version ?? string.Empty;
        AllSuffixes = allSuffixes ?? string.Empty;
    }

    /// <summary>Splits at the first '-' or '+'; never fails, any text gives an instance.</summary>
    public static SemVerLike Parse(string? version)
    {
        int mark = version?.IndexOfAny(['-', '+']) ?? -1;
        return mark < 0
            ? new SemVerLike(version, string.Empty)
            : new SemVerLike(version![..mark], version[mark..]);
    }

    public override string ToString() => Version + AllSuffixes;
}
