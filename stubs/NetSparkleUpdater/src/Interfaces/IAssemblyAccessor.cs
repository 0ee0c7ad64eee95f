// Stand-in for NetSparkleUpdater.Interfaces.IAssemblyAccessor (the NetSparkleUpdater package is not served here).
namespace NetSparkleUpdater.Interfaces;

/// <summary>What the update check knows of the installed program; AssemblyVersion is the installed version.</summary>
public interface IAssemblyAccessor
{
    string AssemblyVersion { get; }
}
