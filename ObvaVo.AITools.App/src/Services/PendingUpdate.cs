/*
 * Plain data holder for an update: version, installer path, expected size and an optional SHA-256
 * value.
 */
namespace ObvaVo.AITools.App.Services;

public class PendingUpdate
{
    /// <summary>
    /// Defaults to empty rather than null, like InstallerPath; only Sha256 may be null.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string InstallerPath { get; set; } = string.Empty;
    public long ExpectedSize { get; set; }
    public string? Sha256 { get; set; }
}
