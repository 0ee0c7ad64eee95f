// Stand-in for NetSparkleUpdater.Interfaces.IAppCastFilter (the NetSparkleUpdater package is not served here).
using NetSparkleUpdater.AppCastHandlers;

namespace NetSparkleUpdater.Interfaces;

/// <summary>
/// Chooses which appcast items are offered, and in which order: the first one returned is the update.
/// </summary>
public interface IAppCastFilter
{
    IEnumerable<AppCastItem> GetFilteredAppCastItems(SemVerLike installed, IEnumerable<AppCastItem> items);
}
