using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.Views;
using System;
using System.Threading;
using System.Windows.Forms;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Logs every reported exception and, unless suppressed, shows one error dialog at a time.
/// </summary>
public class ErrorReporter : IErrorReporter
{
    private const string DialogTitle = "ObvaVo AI Tools encountered an error";

    private readonly ILogger<ErrorReporter> _logger;
    private readonly Func<nint> _getOwnerHandle;
    private readonly Action<string, string, nint> _showDialog;
    /// <summary>
    /// 0 = no dialog showing, 1 = showing; swapped atomically so concurrent threads cannot both
    /// show.
    /// </summary>
    private int _reentrancy;

    public ErrorReporter(
        ILogger<ErrorReporter>? logger = null,
        Func<nint>? getOwnerHandle = null,
        Action<string, string, nint>? showDialog = null)
    {
        _logger = logger ?? NullLogger<ErrorReporter>.Instance;
        // A handle of 0 gives the dialog no owner window.
        _getOwnerHandle = getOwnerHandle ?? (() => 0);
        _showDialog = showDialog ?? ((title, message, handle) =>
        {
            var dialog = new ErrorDialog(title, message);
            dialog.SetOwnerFromHandle(handle);
            dialog.ShowDialog();
        });
    }

    public void Report(Exception ex, string? context = null, bool showDialog = true, bool isCrash = false)
    {
        SafeLog(ex, context, isCrash);

        // Logging happens even when the dialog is suppressed or already showing, so no report is
        // lost from the log.
        if (!showDialog) return;

        // Re-entrancy guard: Interlocked.Exchange lets only one caller show
        // the dialog at a time; nested or concurrent calls just return.
        if (Interlocked.Exchange(ref _reentrancy, 1) == 1) return;

        try
        {
            _showDialog(DialogTitle, FormatMessage(ex), _getOwnerHandle());
        }
        catch (Exception dialogEx)
        {
            // The log preserves the secondary failure alongside the original;
            // it is not rethrown so the process stays alive.
            SafeLog(dialogEx, "ErrorReporter.Dialog", false);
        }
        finally
        {
            // Reset in finally so a throwing dialog does not block every later dialog.
            Interlocked.Exchange(ref _reentrancy, 0);
        }
    }

    // Never lets a logger failure escape — we don't want a logging bug to
    // mask the original error the user just hit.
    private void SafeLog(Exception ex, string? context, bool isCrash)
    {
        try
        {
            var prefix = string.IsNullOrEmpty(context) ? "" : $"[{context}] ";
            // The prefix is empty when context is null or empty, otherwise "[context] ".
            if (isCrash)
                _logger.LogCritical(ex, "{Prefix}CRASH: unhandled exception: {Type}", prefix, ex.GetType().Name);
            else
                _logger.LogError(ex, "{Prefix}Unhandled exception: {Type}", prefix, ex.GetType().Name);
        }
        catch
        {
            // Last-resort swallow — if the logger is the thing that threw, we
            // have nowhere safe to record this.
        }
    }

    private static string FormatMessage(Exception ex)
    {
        // Type name + message keeps the dialog useful for triage without a
        // full stack trace.
        return $"{ex.GetType().Name}: {ex.Message}";
    }
}
