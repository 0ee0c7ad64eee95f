using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.Views;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Routes one command-line invocation through the gates in a fixed order: busy slot, auth need,
/// host COM health, edition and version, activation, login, token feature. Each gate that blocks
/// returns its own exit code.
/// </summary>
public class CommandDispatcher : ICommandDispatcher
{
    private readonly IAuthService _authService;
    private readonly IObvaVoService? _obvaVo;
    private readonly IAIToolRunState _runState;
    private readonly IEnumerable<IPluginCommand> _commands;
    private readonly INotificationService? _notifications;
    private readonly Action<string, string> _showError;
    private readonly Action<nint> _showUpgradeDialog;
    private readonly Action<nint> _showUnreachableDialog;
    private readonly Action<nint> _showBoostLicenseDialog;
    private readonly Action<nint, ActivationFailureReason> _showActivationFailureDialog;
    private readonly Action<string, string, nint> _showBusyDialog;
    private readonly Microsoft.Extensions.Logging.ILogger<CommandDispatcher> _logger;
    /// <summary>
    /// Plain bool, not interlocked: ShowBusyDialogOnce assumes callers arrive on one thread, since
    /// the modal dialog pumps messages and can re-enter.
    /// </summary>
    private bool _busyDialogShowing;

    // Production passes the live services; tests pass mocks and dialog
    // delegates. Any delegate left null falls back to the real dialog.
    // AIToolRunState defaults to a fresh instance.
    public CommandDispatcher(
        IAuthService authService,
        IEnumerable<IPluginCommand> commands,
        IObvaVoService? obvaVo = null,
        IAIToolRunState? runState = null,
        INotificationService? notifications = null,
        Action<string, string>? showError = null,
        Action<nint>? showUpgradeDialog = null,
        Action<nint>? showUnreachableDialog = null,
        Action<nint>? showBoostLicenseDialog = null,
        Action<nint, ActivationFailureReason>? showActivationFailureDialog = null,
        Action<string, string, nint>? showBusyDialog = null,
        Microsoft.Extensions.Logging.ILogger<CommandDispatcher>? logger = null)
    {
        _authService = authService;
        _obvaVo = obvaVo;
        // A fresh run state only guards this instance; the one-tool-at-a-time rule holds across
        // invocations only when callers share one injected state.
        _runState = runState ?? new AIToolRunState();
        _commands = commands;
        _notifications = notifications;
        _logger = logger ?? NullLogger<CommandDispatcher>.Instance;
        _showError = showError ?? DialogHelpers.ShowWarningMessageBox;
        _showUpgradeDialog = showUpgradeDialog ?? (handle =>
        {
            var dialog = new UpgradeRequiredDialog();
            dialog.SetOwnerFromHandle(handle);
            dialog.ShowDialog();
        });
        _showUnreachableDialog = showUnreachableDialog ?? (handle =>
        {
            var dialog = new ObvaVoUnreachableDialog();
            dialog.SetOwnerFromHandle(handle);
            dialog.ShowDialog();
        });
        _showBoostLicenseDialog = showBoostLicenseDialog ?? (handle =>
        {
            var dialog = new AIToolsLicenseRequiredDialog();
            dialog.SetOwnerFromHandle(handle);
            dialog.ShowDialog();
        });
        _showActivationFailureDialog = showActivationFailureDialog ?? ((handle, reason) =>
        {
            var dialog = new ActivationFailureDialog(reason);
            dialog.SetOwnerFromHandle(handle);
            dialog.ShowDialog();
        });
        _showBusyDialog = showBusyDialog ?? ((running, requested, handle) =>
        {
            var dialog = new AIToolBusyDialog(running, requested);
            dialog.SetOwnerFromHandle(handle);
            dialog.ShowDialog();
        });
    }

    public async Task<int> DispatchAsync(string[] args)
    {
        // Exit codes: 1 no args, 2 unknown command, 3 generic auth failure, 4 command threw, 7
        // blocked by a gate, 9 another tool is running.
        if (args.Length == 0) return ExitCodes.NoCommand;

        // Lowercasing is redundant with the OrdinalIgnoreCase match below; only args[0] is a name,
        // the rest passes to the command.
        var commandName = args[0].ToLowerInvariant();
        var command = _commands.FirstOrDefault(c =>
            c.Name.Equals(commandName, StringComparison.OrdinalIgnoreCase));

        if (command is null)
        {
            // Unknown command — exit silently without a dialog.
            return ExitCodes.UnknownCommand;
        }

        // AITool-slot gate — block before we even dip into login. While any
        // tool is running, a request for a tool shows the busy dialog.
        if (command.DisplayName is { Length: > 0 } requestedDisplay
            && _runState.CurrentToolDisplayName is { } runningTool)
        {
            // Commands with no display name skip this check and cannot be blocked as busy here.
            _logger.LogInformation("Blocked '{Command}' — '{Running}' is already running",
                command.Name, runningTool);
            // Handle 0 means the dialog opens with no owner window when the host service is
            // absent.
            ShowBusyDialogOnce(runningTool, requestedDisplay, _obvaVo?.ResolvedWindowHandle ?? 0);
            return ExitCodes.Busy;
        }

        // Unauthenticated commands (e.g. `login`) run without an auth gate.
        if (!command.RequiresAuth)
        {
            // An empty token is passed, so unauthenticated commands must not rely on it.
            return await RunCommandAsync(command, string.Empty, args[1..]);
        }

        // ObvaVo version + edition + activation gates — run before we even
        // consult Boost so the user gets the ObvaVo-side dialog first.
        if (_obvaVo is not null)
        {
            // Try to recover a stale COM reference; if reconnecting fails,
            // tell the user ObvaVo can't be reached.
            if (!_obvaVo.IsComHealthy()
                && !_obvaVo.TryReconnect())
            {
                _logger.LogWarning(
                    "Blocked '{Command}' — ObvaVo COM reference is stale and reconnect failed.",
                    command.Name);
                _showUnreachableDialog(_obvaVo.ResolvedWindowHandle);
                return 7;
            }

            if (!IsObvaVoProfessional11(_obvaVo))
            {
                _showUpgradeDialog(_obvaVo.ResolvedWindowHandle);
                // Logging out on a host-side block means the next invocation must authenticate
                // again after the host is fixed.
                _authService.Logout();
                return 7;
            }

            // PromptActivation runs only when the host reports not activated; declining or failing
            // it blocks without another dialog.
            if (!_obvaVo.IsActivated && !_obvaVo.PromptActivation())
            {
                _authService.Logout();
                return 7;
            }
        }

        var token = await _authService.EnsureAuthenticatedAsync();
        if (token is null)
        {
            // Known failure classes each show a dialog so the user gets
            // immediate feedback:
            //
            //   1. RequiresUpgrade — show the license dialog.
            //   2. LastActivationFailure has a typed reason — show the
            //      activation failure dialog for that reason.
            //   3. IsBoostEnabled == false — show the license dialog.
            //   4. Otherwise — generic exit.
            if (_authService.RequiresUpgrade)
            {
                // Order matters: RequiresUpgrade wins over an activation failure reason, which
                // wins over IsBoostEnabled, so only one dialog shows.
                _logger.LogInformation("Blocked '{Command}' — subscription upgrade required; showing license dialog", command.Name);
                _showBoostLicenseDialog(_obvaVo?.ResolvedWindowHandle ?? 0);
                return 7;
            }
            if (_authService.LastActivationFailure is { } reason)
            {
                _logger.LogInformation("Blocked '{Command}' — activation failed: {Reason}; showing activation failure dialog",
                    command.Name, reason);
                _showActivationFailureDialog(_obvaVo?.ResolvedWindowHandle ?? 0, reason);
                return 7;
            }
            if (!_authService.IsBoostEnabled)
            {
                _logger.LogInformation("Blocked '{Command}' — subscription does not qualify for Boost; showing license dialog", command.Name);
                _showBoostLicenseDialog(_obvaVo?.ResolvedWindowHandle ?? 0);
                return 7;
            }
            // Reaching here shows nothing; the user gets only exit code 3.
            return 3;
        }

        // Defense in depth — if the command claims a feature we don't have in
        // the JWT, refuse immediately.
        if (!string.IsNullOrEmpty(command.RequiredFeature)
            && !JwtEntitlementValidator.HasFeature(token, command.RequiredFeature))
        {
            _logger.LogInformation("Blocked '{Command}' — required feature '{Feature}' is missing from token; showing upgrade dialog",
                command.Name, command.RequiredFeature);
            _showBoostLicenseDialog(_obvaVo?.ResolvedWindowHandle ?? 0);
            return 7;
        }

        return await RunCommandAsync(command, token, args[1..]);
    }

    // Single chokepoint for invoking a command: claims the AITool slot (if any),
    // wraps the command in a top-level try/catch so an unexpected exception is
    // logged and shown, dismisses any notification before the error, and
    // releases the slot in finally.
    //
    // AIToolRunState.TryEnter is the slot authority. DispatchAsync performs an
    // early check; TryEnter closes the race where two invocations both pass
    // that check before either has claimed the slot.
    private async Task<int> RunCommandAsync(IPluginCommand command, string token, string[] args)
    {
        // Only commands that both claim the slot and have a non-empty display name take part in
        // the single-tool rule; others run alongside a running tool.
        var claimsSlot = command.ClaimsAIToolSlot
            && command.DisplayName is { Length: > 0 };

        var claimed = false;
        if (claimsSlot)
        {
            var displayName = command.DisplayName!;
            if (!_runState.TryEnter(displayName))
            {
                // The slot may already be free again by now, so the requested name stands in for
                // the running one in the dialog.
                var runningTool = _runState.CurrentToolDisplayName ?? displayName;
                _logger.LogInformation("Blocked '{Command}' on TryEnter — '{Running}' won the slot race",
                    command.Name, runningTool);
                ShowBusyDialogOnce(runningTool, displayName, _obvaVo?.ResolvedWindowHandle ?? 0);
                return ExitCodes.Busy;
            }
            claimed = true;
        }

        try
        {
            return await command.ExecuteAsync(token, args);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Command '{Command}' threw", command.Name);

            // Dismissed before the error box so a notification does not stay up behind or over it.
            _notifications?.Dismiss();

            var display = command.DisplayName ?? "ObvaVo AI Tools";
            _showError($"{display} failed: {ex.Message}", display);
            return ExitCodes.CommandFailed;
        }
        finally
        {
            // Exit only when this call entered; releasing a slot won by another invocation would
            // let a third tool start.
            if (claimed)
            {
                _runState.Exit();
            }
        }
    }

    private void ShowBusyDialogOnce(string running, string requested, nint handle)
    {
        // Single-flight guard for the busy dialog itself — a second arrival
        // no-ops while the first dialog is on screen.
        if (_busyDialogShowing) return;
        _busyDialogShowing = true;
        try
        {
            _showBusyDialog(running, requested, handle);
        }
        finally
        {
            _busyDialogShowing = false;
        }
    }

    /// <summary>
    /// Accepts only the Professional edition with major version 11 or higher. "11.2.0" gives major
    /// 11 and passes; "10" passes the parse but fails the check; null, empty or "x.1" fail the
    /// parse and block.
    /// </summary>
    private static bool IsObvaVoProfessional11(IObvaVoService obvaVo)
    {
        if (!string.Equals(obvaVo.ObvaVoEdition, "Professional", StringComparison.OrdinalIgnoreCase))
            return false;

        var versionText = obvaVo.ObvaVoVersion ?? string.Empty;
        var dotIndex = versionText.IndexOf('.');
        var majorText = dotIndex >= 0 ? versionText[..dotIndex] : versionText;

        return int.TryParse(majorText, out var major) && major >= 11;
    }
}
