// Stand-in for NetSparkleUpdater.Enums.UpdateStatus (the NetSparkleUpdater package is not served here).
namespace NetSparkleUpdater.Enums;

/// <summary>The outcome of an appcast check.</summary>
public enum UpdateStatus
{
    UpdateAvailable,
    UpdateNotAvailable,
    CouldNotDetermine,
}
