namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Tracks whether any AI action is currently running in ObvaVo.AITools.App.
/// Used dual-channel: in-process callers (MainViewModel for Find Items, CreateSectionFromPart)
/// and the cross-process named-mutex listener thread (CLI commands from ObvaVo COM).
///
/// TryEnter is atomic; the busy flag and current name flip together inside the lock.
/// Exit is safe to call from any thread / dispose path.
/// </summary>
public interface IAIToolRunState
{
    /// <summary>
    /// Only a true result makes the caller the owner. Call Exit once that work ends, and not after
    /// a false result.
    /// </summary>
    bool TryEnter(string displayName);
    void Exit();
    string? CurrentToolDisplayName { get; }
}
