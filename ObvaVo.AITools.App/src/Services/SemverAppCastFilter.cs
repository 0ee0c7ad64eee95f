using System.Collections.Generic;
using System.Linq;
using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Pre-filter for NetSparkle's appcast → callback pipeline.
/// Computes whether a candidate appItem version should be
/// offered to the user, without any UI, HTTP or file I/O.
///
/// Decision rules (in order):
/// 1. appItem version must be newer than installed version (project-defined comparison)
/// 2. If no appItem candidate is newer → return empty enumerable
/// </summary>
internal sealed class SemverAppCastFilter : IAppCastFilter
{
    public IEnumerable<AppCastItem> GetFilteredAppCastItems(
        SemVerLike installed, IEnumerable<AppCastItem> items)
    {
        // A null installed version is compared as an empty string.
        string installedStr = installed?.ToString() ?? string.Empty;

        // Keeps only feed items newer than the installed version, newest first. An empty result
        // means no update is offered.
        return items
            .Where(item => UpdateManager.IsNewerVersion(item.Version, installedStr))
            .OrderByDescending(item => item.Version, UpdateManager.SemverComparer);
    }
}
