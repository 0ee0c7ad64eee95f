// Stand-in for NetSparkleUpdater's AppCastItem (the NetSparkleUpdater package is not served here):
// only the members the app reads.
namespace NetSparkleUpdater;

/// <summary>One update offered by an appcast: its version and the installer to download.</summary>
public class AppCastItem
{
    /// <summary>The version the installer brings, as the feed writes it (e.g. "1.4.0" or "1.4.0-beta.1").</summary>
    public string Version { get; set; } = string.Empty;

    public string DownloadLink { get; set; } = string.Empty;

    /// <summary>The enclosure's length in bytes; 0 when the feed gives none.</summary>
    public long UpdateSize { get; set; }
}
