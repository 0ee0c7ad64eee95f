using System;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Subset of <see cref="System.Diagnostics.Process"/> needed by parent-death detection.
/// Abstracted so tests can substitute a fake without spawning real processes.
/// </summary>
internal interface IWatchedProcess : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    /// <summary>
    /// An exit that happens before a handler attaches raises nothing, so check HasExited after
    /// subscribing.
    /// </summary>
    event EventHandler Exited;
}
