// Stand-in for NetSparkleUpdater's AppCast (the NetSparkleUpdater package is not served here).
namespace NetSparkleUpdater;

/// <summary>A parsed appcast: the items it offers.</summary>
public class AppCast
{
    public List<AppCastItem> Items { get; } = new();
}
