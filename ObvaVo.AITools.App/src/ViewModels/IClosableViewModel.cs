using System;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// Implemented by tool-tray ViewModels that can close their window. Exposes an
/// event the host window wires to a real Close() call — the old hide-behind-lock
/// trick on IAIToolWorkflowWindow does not work when no model-space lock is held.
///
/// Argument: true = worker ran (caller must follow up with AsyncTaskService.PriorityExit),
/// false = cancelled before any COM-affecting work (caller calls FinalizeClose only).
/// </summary>
public interface IClosableViewModel
{
    /// <summary>
    /// The view model holds a reference to every handler. Detach the handler when the window closes
    /// if the view model can outlive the window.
    /// </summary>
    event Action<bool>? RequestClose;
}
