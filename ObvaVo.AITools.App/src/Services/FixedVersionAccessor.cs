using NetSparkleUpdater.Interfaces;
using System.Reflection;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// IAssemblyAccessor backed by a fixed version string instead of Assembly.FullName parsing.
/// Lets NetSparkle's update check use an explicit installed version rather than this
/// executable's own version stamp. The other values come from the entry assembly's
/// attributes, with defaults.
/// </summary>
internal class FixedVersionAccessor : IAssemblyAccessor
{
    public string AssemblyTitle { get; }
    public string AssemblyVersion { get; }
    public string AssemblyProduct { get; }
    public string AssemblyCompany { get; }
    public string AssemblyDescription { get; }
    public string AssemblyCopyright { get; }

    /// <summary>
    /// Only the version is fixed by the caller; each other value falls back to a default when its
    /// attribute is missing.
    /// </summary>
    public FixedVersionAccessor(string version)
    {
        AssemblyVersion = version;
        // GetEntryAssembly can be null when hosted by unmanaged code; the executing assembly is
        // then used.
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        AssemblyTitle = asm.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? "ObvaVo AI Tools";
        AssemblyProduct = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "ObvaVo AI Tools";
        AssemblyCompany = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "RaldaNix";
        AssemblyDescription = asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";
        AssemblyCopyright = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
    }
}
