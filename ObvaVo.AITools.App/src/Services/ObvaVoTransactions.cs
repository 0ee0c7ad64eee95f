/*
 * Opens an ObvaVo mutation scope and makes sure it is closed in the right order. Begin invalidates
 * page caches, dismisses notifications, optionally shows the overlay, then calls BeginUpdate and
 * StartChangeGroup. If one of the last two throws, the steps already taken are undone in reverse
 * and the exception is rethrown. The returned scope's Dispose runs PostChanges, EndUpdate and the
 * overlay hide, each guarded and logged so one failure does not stop the rest. It then logs timing
 * and GC figures against a snapshot taken when Begin started; a static counter numbers scopes
 * across the session.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Default <see cref="IObvaVoTransactions"/> implementation. Wraps the
/// overlay show / invalidate / BeginUpdate / StartChangeGroup ritual in a
/// using-scope so the reverse ritual can't be missed on early return,
/// exception, or validation bail.
/// </summary>
public class ObvaVoTransactions : IObvaVoTransactions
{
    /// <summary>
    /// Session-wide monotonic sequence used to number mutation scopes in the
    /// per-scope metrics log line.
    /// </summary>
    private static int _scopeSequenceSeed;

    /// <summary>
    /// The same service instance is handed to every scope this class creates, so all scopes drive
    /// one update counter and change-group state.
    /// </summary>
    private readonly IObvaVoService _obvaVo;
    private readonly IUpdatingCanvasOverlay _overlay;
    private readonly INotificationService _notifications;
    private readonly ILogger<ObvaVoTransactions> _logger;

    public ObvaVoTransactions(
        IObvaVoService obvaVo,
        IUpdatingCanvasOverlay overlay,
        INotificationService notifications,
        ILogger<ObvaVoTransactions>? logger = null)
    {
        _obvaVo = obvaVo;
        _overlay = overlay;
        _notifications = notifications;
        // Substituting the null logger lets the rollback and dispose paths log warnings without
        // null checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ObvaVoTransactions>.Instance;
    }

    public IObvaVoMutationScope Begin(string changeGroupName, string overlayMessage)
    {
        // The scope receives the overlay, so its Dispose hides what this call showed.
        return this.BeginCore(changeGroupName, overlayMessage, manageOverlay: true);
    }

    public IObvaVoMutationScope Begin(string changeGroupName)
    {
        // The overlay is neither shown here nor passed on; the scope gets null and never touches
        // it.
        return this.BeginCore(changeGroupName, overlayMessage: null, manageOverlay: false);
    }

    private IObvaVoMutationScope BeginCore(
        string changeGroupName,
        string? overlayMessage,
        bool manageOverlay)
    {
        // Started before cache invalidation, so the reported open time covers invalidation,
        // dismissal, overlay show, BeginUpdate and StartChangeGroup.
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Interlocked gives concurrent Begins distinct numbers; the first scope of the session is
        // #1.
        int sequence = Interlocked.Increment(ref _scopeSequenceSeed);
        int gen0Start = GC.CollectionCount(0);
        int gen1Start = GC.CollectionCount(1);
        int gen2Start = GC.CollectionCount(2);
        // Passing false reads the heap size without triggering a collection, so the figure is
        // approximate.
        long managedBytesStart = GC.GetTotalMemory(forceFullCollection: false);

        // These run before anything can fail and are not undone on rollback.
        this._obvaVo.InvalidatePageCaches();
        this._notifications.Dismiss();

        if (manageOverlay)
        {
            this._overlay.Show(overlayMessage);
        }

        // If BeginUpdate throws, the overlay is the only thing opened so far, so only it is
        // hidden; EndUpdate is not called because no update began.
        try
        {
            this._obvaVo.BeginUpdate();
        }
        catch
        {
            if (manageOverlay)
            {
                this.SafeHide();
            }
            throw;
        }

        // A StartChangeGroup failure rolls back in reverse: EndUpdate first, then the overlay. The
        // helpers swallow their own errors, so the bare throw rethrows the original exception with
        // its stack.
        try
        {
            this._obvaVo.StartChangeGroup(changeGroupName);
        }
        catch
        {
            this.SafeEndUpdate(changeGroupName);
            if (manageOverlay)
            {
                this.SafeHide();
            }
            throw;
        }

        // The scope later subtracts this from its work-end reading to split work time from open
        // time.
        long openCompleteMs = stopwatch.ElapsedMilliseconds;
        // The stopwatch keeps running inside the metrics record until Dispose stops it.
        return new ObvaVoMutationScope(
            this._obvaVo,
            manageOverlay ? this._overlay : null,
            this._logger,
            changeGroupName,
            new MutationScopeMetrics(
                sequence,
                stopwatch,
                openCompleteMs,
                gen0Start,
                gen1Start,
                gen2Start,
                managedBytesStart));
    }

    /// <summary>
    /// Used only during rollback; it logs instead of throwing so it cannot replace the
    /// StartChangeGroup exception being rethrown.
    /// </summary>
    private void SafeEndUpdate(string changeGroupName)
    {
        try
        {
            this._obvaVo.EndUpdate();
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(
                ex,
                "EndUpdate while rolling back failed Begin for change group '{Group}' failed — ObvaVo update counter may be stuck",
                changeGroupName);
        }
    }

    /// <summary>
    /// Same rule as SafeEndUpdate: a failed hide is logged, never thrown over the original error.
    /// </summary>
    private void SafeHide()
    {
        try
        {
            this._overlay.Hide();
        }
        catch (Exception ex)
        {
            this._logger.LogWarning(
                ex,
                "Hiding updating-canvas overlay while rolling back failed Begin failed");
        }
    }

    /// <summary>
    /// Process GC + managed-heap snapshot captured in
    /// <see cref="BeginCore"/> so the matching
    /// <see cref="ObvaVoMutationScope"/>'s Dispose can log a start-vs-end
    /// delta without the rest of the scope needing to remember each counter.
    /// </summary>
    private sealed record MutationScopeMetrics(
        int Sequence,
        Stopwatch Stopwatch,
        long OpenElapsedMs,
        int Gen0Start,
        int Gen1Start,
        int Gen2Start,
        long ManagedBytesStart);

    /// <summary>
    /// Undoes what BeginCore set up; it is only created once BeginUpdate and StartChangeGroup have
    /// both succeeded.
    /// </summary>
    private sealed class ObvaVoMutationScope : IObvaVoMutationScope
    {
        private readonly IObvaVoService _obvaVo;
        private readonly IUpdatingCanvasOverlay? _overlay;
        private readonly ILogger _logger;
        private readonly string _changeGroupName;
        private readonly MutationScopeMetrics _metrics;
        /// <summary>
        /// Set on the first Dispose; later calls return at once, so EndUpdate is not called twice
        /// for one BeginUpdate.
        /// </summary>
        private bool _disposed;

        internal ObvaVoMutationScope(
            IObvaVoService obvaVo,
            IUpdatingCanvasOverlay? overlay,
            ILogger logger,
            string changeGroupName,
            MutationScopeMetrics metrics)
        {
            _obvaVo = obvaVo;
            _overlay = overlay;
            _logger = logger;
            _changeGroupName = changeGroupName;
            _metrics = metrics;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // Read before teardown so the close phase (PostChanges, EndUpdate, hide) is timed
            // apart from the caller's work.
            long workEndMs = _metrics.Stopwatch.ElapsedMilliseconds;

            // Each teardown step has its own try, so a PostChanges failure still lets EndUpdate
            // balance the earlier BeginUpdate.
            try
            {
                _obvaVo.PostChanges();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "PostChanges after change group '{Group}' failed — ObvaVo may be stuck mid-transaction",
                    _changeGroupName);
            }

            try
            {
                _obvaVo.EndUpdate();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "EndUpdate after change group '{Group}' failed — ObvaVo update counter may be stuck",
                    _changeGroupName);
            }

            // Null for scopes opened through the overload without an overlay message.
            if (_overlay is not null)
            {
                try
                {
                    _overlay.Hide();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Hiding updating-canvas overlay after change group '{Group}' failed",
                        _changeGroupName);
                }
            }

            // Stopped before emitting, so the total excludes the time spent gathering and logging
            // metrics.
            _metrics.Stopwatch.Stop();
            EmitScopeMetrics(workEndMs);
        }

        /// <summary>
        /// Emits the per-scope GC/heap/working-set delta. Never throws: a
        /// logging failure here must not mask the underlying mutation outcome.
        /// </summary>
        private void EmitScopeMetrics(long workEndMs)
        {
            try
            {
                long totalScopeMs = _metrics.Stopwatch.ElapsedMilliseconds;
                // Example: open at 12 ms, work ends at 500 ms, stopped at 540 ms gives work 488 ms
                // and close 40 ms.
                long workMs = workEndMs - _metrics.OpenElapsedMs;
                long closeMs = totalScopeMs - workEndMs;

                // The heap delta can be negative if a collection ran during the scope.
                long managedBytesEnd = GC.GetTotalMemory(forceFullCollection: false);
                int gen0Delta = GC.CollectionCount(0) - _metrics.Gen0Start;
                int gen1Delta = GC.CollectionCount(1) - _metrics.Gen1Start;
                int gen2Delta = GC.CollectionCount(2) - _metrics.Gen2Start;
                // Process-wide working set at the end only; no start value is kept, so no delta is
                // logged.
                long workingSetBytes = Environment.WorkingSet;

                _logger.LogInformation(
                    "ObvaVo mutation scope #{ScopeSequence} '{ChangeGroup}' completed in {TotalMs}ms (open {OpenMs}ms, work {WorkMs}ms, close {CloseMs}ms); GC delta gen0={Gen0Delta} gen1={Gen1Delta} gen2={Gen2Delta}; managed heap {ManagedBytesStart}->{ManagedBytesEnd} (Δ{ManagedBytesDelta}); working set {WorkingSetBytesEnd}",
                    _metrics.Sequence,
                    _changeGroupName,
                    totalScopeMs,
                    _metrics.OpenElapsedMs,
                    workMs,
                    closeMs,
                    gen0Delta,
                    gen1Delta,
                    gen2Delta,
                    _metrics.ManagedBytesStart,
                    managedBytesEnd,
                    managedBytesEnd - _metrics.ManagedBytesStart,
                    workingSetBytes);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Emitting metrics for mutation scope #{ScopeSequence} '{ChangeGroup}' failed",
                    _metrics.Sequence,
                    _changeGroupName);
            }
        }
    }
}
