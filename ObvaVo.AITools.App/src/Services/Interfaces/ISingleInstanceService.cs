using System;
using System.Threading.Tasks;

namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Manages single-instance behavior using Windows named mutex and pipes.
/// </summary>
public interface ISingleInstanceService : IDisposable
{
    /// <summary>
    /// Checks if another instance is already running (mutex exists but this instance doesn't own it).
    /// </summary>
    bool IsAlreadyRunning();

    /// <summary>
    /// Attempts to acquire the mutex. Must be called before StartListening.
    /// Returns true if this instance completed startup, false if another instance won.
    /// </summary>
    bool TryAcquire();

    /// <summary>
    /// Sends a command to the existing running instance via named pipe.
    /// If no instance is running, creates the mutex and starts listening.
    /// </summary>
    /// <param name="args">Command-line arguments to forward</param>
    /// <returns>Task that completes when command is sent (or instance started)</returns>
    Task SendCommandAsync(string[] args);

    /// <summary>
    /// Starts the listener thread on a pre-acquired mutex. Callback receives commands from other instances.
    /// Caller must first successfully TryAcquire — TryAcquire serializes identification, StartListening serves.
    /// </summary>
    void StartListening(Func<string[], Task> onCommandReceived);
}
