using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Default <see cref="IParentProcessWatcher"/>. Binds to the ObvaVo process
/// found by <see cref="WindowHandleResolver.FindObvaVoProcesses"/> and raises
/// <see cref="ParentExited"/> when that process has exited.
///
/// Uses an injected process-enumeration delegate (rather than calling
/// WindowHandleResolver directly) so tests can substitute a synthetic
/// <see cref="IWatchedProcess"/> without spawning a real ObvaVo instance.
/// </summary>
public sealed class ParentProcessWatcher : IParentProcessWatcher, IDisposable
{
    private readonly Func<IReadOnlyList<IWatchedProcess>> _enumerate;
    private readonly ILogger<ParentProcessWatcher> _logger;
    private IWatchedProcess? _parent;
    private bool _disposed;
    private int _exitSignaled;

    public ParentProcessWatcher(ILogger<ParentProcessWatcher>? logger = null)
        : this(EnumerateRealObvaVoProcesses, logger) { }

    // Internal seam for tests — production callers go through the public ctor.
    internal ParentProcessWatcher(
        Func<IReadOnlyList<IWatchedProcess>> enumerate,
        ILogger<ParentProcessWatcher>? logger = null)
    {
        _enumerate = enumerate;
        _logger = logger ?? NullLogger<ParentProcessWatcher>.Instance;
    }

    public event EventHandler? ParentExited;

    /// <summary>
    /// Returns false when no host process is found; ParentExited then never fires and the helper
    /// won't shut itself down on host exit.
    /// </summary>
    public bool Start()
    {
        var processes = _enumerate();
        if (processes.Count == 0)
        {
            _logger.LogWarning("No ObvaVo process found — parent-exit watchdog inactive.");
            return false;
        }

        // The first enumerated process is taken as the parent; with several host instances
        // running, it may not be the one that launched this helper.
        _parent = processes[0];
        _parent.Exited += OnParentExited;
        _logger.LogInformation("Parent-exit watchdog bound to ObvaVo PID {Pid}.", _parent.Id);

        // Release any duplicates not adopted as the parent — keeps a single
        // Process handle live regardless of how many ObvaVo instances are running.
        for (var i = 1; i < processes.Count; i++)
            processes[i].Dispose();

        // If ObvaVo died between enumeration and our hook attach, the
        // Exited event may never fire. Synthesize it ourselves.
        if (_parent.HasExited)
        {
            _logger.LogInformation("Parent already exited before hook — firing synthesized ParentExited.");
            OnParentExited(null, EventArgs.Empty);
        }
        return true;
    }

    private void OnParentExited(object? sender, EventArgs e)
    {
        // The real Exited callback and the synthesized call in Start can both arrive; only the
        // first signals.
        if (Interlocked.Exchange(ref _exitSignaled, 1) != 0) return;
        _logger.LogInformation("Parent ObvaVo process exited — signaling self-shutdown.");
        // Handler exceptions are caught so a failing subscriber cannot crash the Exited callback
        // thread.
        try { ParentExited?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger.LogError(ex, "ParentExited handler threw."); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_parent is { } p)
        {
            try { p.Exited -= OnParentExited; } catch { /* already disposed */ }
            p.Dispose();
            _parent = null;
        }
    }

    private static IReadOnlyList<IWatchedProcess> EnumerateRealObvaVoProcesses()
    {
        var raw = WindowHandleResolver.FindObvaVoProcesses();
        var list = new List<IWatchedProcess>(raw.Length);
        foreach (var p in raw)
        {
            // A process that throws while being wrapped, for example when events cannot be
            // enabled, is disposed and left out.
            try { list.Add(new ProcessAdapter(p)); }
            catch { p.Dispose(); }
        }
        return list;
    }

    /// <summary>Adapts a <see cref="Process"/> to <see cref="IWatchedProcess"/>.</summary>
    private sealed class ProcessAdapter : IWatchedProcess, IDisposable
    {
        private readonly Process _process;

        public ProcessAdapter(Process process)
        {
            _process = process;
            // Without this, Process never raises Exited.
            _process.EnableRaisingEvents = true;
        }

        public int Id => _process.Id;
        public bool HasExited => _process.HasExited;
        public event EventHandler Exited
        {
            add => _process.Exited += value;
            remove => _process.Exited -= value;
        }
        public void Dispose() => _process.Dispose();
    }
}
