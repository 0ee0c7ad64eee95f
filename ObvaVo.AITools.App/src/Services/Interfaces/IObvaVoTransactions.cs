namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Factory for <see cref="IObvaVoMutationScope"/> instances. Lets ReassignTakeoffService
/// route its many COM write-balanced batches through a testable facade without depending
/// directly on the COM-coupled <c>ObvaVoService</c> for everything else.
/// </summary>
public interface IObvaVoTransactions
{
    /// <summary>
    /// Opens a mutation scope: shows the busy overlay, calls
    /// <c>ObvaVoTakeoff.StartChangeGroup(changeGroupName)</c> +
    /// <c>ObvaVoTakeoff.BeginUpdate()</c>. Caller disposes via <c>using</c> or
    /// <c>using var</c>; the scope's Dispose calls EndUpdate + PostChanges and
    /// (when ShowBusyOverlay is true) closes the busy window.
    ///
    /// Pass null as the message to skip the busy overlay (e.g. when wrapping a
    /// short read burst that doesn't need user feedback).
    /// </summary>
    IObvaVoMutationScope Begin(string changeGroupName, string overlayMessage);

    /// <summary>
    /// Convenience: opens a non-overlay scope under a fixed message-less label.
    /// Equivalent to <c>Begin(label, null!)</c>. Use when the caller wants the
    /// COM BeginUpdate/EndUpdate + change-group coalescing but already has its
    /// own overlay UI (e.g. the in-progress magic wand).
    /// </summary>
    IObvaVoMutationScope Begin(string changeGroupName);
}
