using System;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// Implemented by tool-tray ViewModels that can close their window. Exposes an
/// event the host window wires to a real Close() call.
///
/// Argument: true = confirmed, false = not confirmed; a modal dialog takes it as its DialogResult.
/// </summary>
public interface IClosableViewModel
{
    /// <summary>
    /// The view model holds a reference to every handler. Detach the handler when the window closes
    /// if the view model can outlive the window.
    /// </summary>
    event Action<bool>? RequestClose;
}
