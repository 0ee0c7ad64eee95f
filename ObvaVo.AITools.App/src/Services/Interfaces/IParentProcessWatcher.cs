using System;

namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Watches the parent process (the one that launched us) and raises
/// <see cref="ParentExited"/> when it goes away.
///
/// ObvaVo.AITools.App is sometimes spawned by another process — typically ObvaVo
/// running on its own thread — and should not outlive that process. With
/// UseShellExecute=false the launcher does not get a window handle handoff,
/// so we cannot use FindWindow polling. Instead we resolve our parent PID
/// once at startup and watch its kernel-signaled exit handle.
/// </summary>
public interface IParentProcessWatcher : IDisposable
{
    /// <summary>
    /// Resolves the parent PID and starts watching. Returns false if there
    /// is no parent process to watch (e.g. invoked directly from Explorer
    /// without a Command-Line parent, which is expected when ObvaVo re-opens
    /// ObvaVo.AITools.App at end of run with no command line). In that case
    /// cleanup falls through to WM_PARENTNOTIFY and WM_DESTROY.
    /// </summary>
    bool Start();

    /// <summary>Raised on the watcher's worker thread when the parent has exited.</summary>
    event EventHandler? ParentExited;
}
