using System;

namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Centralized error reporting service.
/// Handles logging and optionally shows error dialog to user.
/// </summary>
public interface IErrorReporter
{
    /// <summary>
    /// Reports an exception - logs it and optionally shows error dialog.
    /// <paramref name="isCrash"/> marks an unhandled exception, so the log tells crashes from handled errors.
    /// </summary>
    void Report(Exception ex, string? context = null, bool showDialog = true, bool isCrash = false);
}
