/*
 * Handles a user-started check for plugin updates. It first clears any skipped-update marker. It
 * then reuses an already downloaded update, or else asks the update manager whether one exists and
 * downloads it, and records the outcome in analytics. With nothing to offer it shows a no-updates
 * dialog. With an update it shows the upgrade dialog on the UI dispatcher, persists a "don't show
 * again" choice on the plugin item, and installs the update only when an upgrade was requested.
 * The static helpers read the same suppression property and the ObvaVo notification settings,
 * turning read errors into false.
 */
using System.Security.Principal;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.Views;

namespace ObvaVo.AITools.App.Services.Commands;

public class UpdateCommand : IPluginCommand
{
    /// <summary>
    /// Identifies the plugin item that stores the suppression property; both the read in
    /// IsUpdatePromptSuppressed and the write in SetSuppressed use it.
    /// </summary>
    internal const string PluginItemGuid = "{F7A3B2C1-4D5E-6F78-9A0B-1C2D3E4F5A6B}";

    // Suppression property written to the plugin item when the update prompt is dismissed with "Don't show again".
    internal const string DoNotShowPropertyName = "DoNotShowAgain";

    // ObvaVo update-notification setting names.
    internal const string AutoUpdateSettingName = "AUTOUPDATE";
    internal const string AutoUpdateAllSettingName = "AUTOUPDATEALL";

    private readonly UpdateManager _updateManager;
    private readonly IObvaVoService _obvaVo;
    private readonly INotificationService _notifications;
    private readonly IPendoAnalyticsService _analytics;
    private readonly ILogger<UpdateCommand> _logger;

    public string Name => "update";
    public bool RequiresAuth => false;

    public UpdateCommand(
        UpdateManager updateManager,
        IObvaVoService obvaVo,
        INotificationService notifications,
        IPendoAnalyticsService analytics,
        ILogger<UpdateCommand>? logger = null)
    {
        _updateManager = updateManager;
        _obvaVo = obvaVo;
        _notifications = notifications;
        _analytics = analytics;
        _logger = logger ?? NullLogger<UpdateCommand>.Instance;
    }

    public async Task<int> ExecuteAsync(string? authToken, string[] args)
    {
        var isAdmin = IsLocalAdmin();
        _logger.LogInformation("Check for AI Updates — admin: {IsAdmin}", isAdmin);

        // User explicitly chose to revisit the prompt — clear any "don't show again".
        _updateManager.ClearSkippedUpdate();

        // An update that is already downloaded is used directly and counts as available, skipping
        // the remote check.
        var pending = _updateManager.GetPendingUpdate();
        bool updateAvailable = pending != null;

        if (pending == null)
        {
            updateAvailable = await _updateManager.IsUpdateAvailableAsync();
            if (updateAvailable)
            {
                _logger.LogInformation("Update available — downloading...");
                var result = await _updateManager.CheckForUpdatesAsync();
                // Pending is re-read only on PluginUpdateAvailable. Any other result leaves it
                // null while updateAvailable stays true, which leads to the download-failed error
                // below.
                if (result == ExitCode.PluginUpdateAvailable)
                {
                    pending = _updateManager.GetPendingUpdate();
                }
            }
        }

        // Sent on every path that reaches here, before any dialog is shown. Exceptions from the
        // manager calls above propagate out of the method uncaught.
        _analytics.TrackEvent("App | Update Check",
            new Dictionary<string, object>
            {
                ["updateAvailable"] = updateAvailable,
                ["isAdmin"] = isAdmin
            },
            "belveria://app/update-check");

        if (pending == null)
        {
            if (updateAvailable)
            {
                _logger.LogWarning("Update download failed.");
                _notifications.ShowError("Update check failed. Please try again later.");
                return (int)ExitCode.RequestFailed;
            }

            _logger.LogInformation("No update available.");

            Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new NoUpdatesDialog();
                dialog.SetOwnerFromHandle(_obvaVo.ResolvedWindowHandle);
                dialog.ShowDialog();
            });
            // The no-update case returns VersionMismatch rather than Success.
            return (int)ExitCode.VersionMismatch;
        }

        var upgradeRequested = false;
        var doNotShowAgain = false;

        // Invoke blocks until the dialog closes, so the two flags set inside the lambda are ready
        // when they are read just after.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dialog = new AIUpdatesDialog(isAdmin);
            dialog.SetOwnerFromHandle(_obvaVo.ResolvedWindowHandle);
            dialog.ShowDialog();
            upgradeRequested = dialog.UpgradeRequested;
            doNotShowAgain = dialog.DoNotShowAgain;
        });

        // Suppression is persisted whenever the box was ticked, whether or not the user went on to
        // upgrade.
        if (doNotShowAgain)
        {
            SetSuppressed(true);
        }

        if (!upgradeRequested)
        {
            if (doNotShowAgain)
            {
                // The skip marker is tied to this update's version and is written only when the
                // prompt was dismissed without upgrading.
                _updateManager.WriteSkippedUpdateMarker(pending.Version);
            }
            return (int)ExitCode.Success;
        }

        _logger.LogInformation("Admin requested upgrade — installing update...");
        _updateManager.ClearSkippedUpdate();

        // InstallPendingUpdate refuses installers that fail Authenticode verification.
        if (!_updateManager.InstallPendingUpdate(pending))
        {
            _logger.LogError("Update install aborted — Authenticode verification failed for {Version}.", pending.Version);
            return (int)ExitCode.RequestFailed;
        }

        return (int)ExitCode.PluginUpdateAvailable;
    }

    // True when a prior update prompt was acknowledged with "Don't show again".
    internal static bool IsUpdatePromptSuppressed(IObvaVoService obvaVo)
    {
        try
        {
            var value = obvaVo.GetItemProperty(PluginItemGuid, DoNotShowPropertyName);
            // Only "True" in any letter case counts as suppressed; null, "1" or any other value
            // means not suppressed.
            return string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // True when BOTH update-notification settings are off. Returns false if either setting is unreadable.
    internal static bool AreUpdateNotificationsDisabled(IObvaVoService obvaVo)
    {
        try
        {
            var autoUpdate = obvaVo.GetSettingValue(AutoUpdateSettingName);
            var autoUpdateAll = obvaVo.GetSettingValue(AutoUpdateAllSettingName);
            // A missing setting means notifications are not treated as disabled. For example,
            // AUTOUPDATE="0" with AUTOUPDATEALL returning null gives false.
            if (autoUpdate == null || autoUpdateAll == null) return false;
            return !IsSettingOn(autoUpdate) && !IsSettingOn(autoUpdateAll);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Either case-insensitive "True" or "1" means on; "False", "0" or anything else means off.
    /// </summary>
    private static bool IsSettingOn(string value) =>
        string.Equals(value, "True", StringComparison.OrdinalIgnoreCase) || value == "1";

    /// <summary>
    /// Failures are only logged, so a write error never stops the update flow.
    /// </summary>
    private void SetSuppressed(bool suppressed)
    {
        try
        {
            _obvaVo.SetItemProperties(PluginItemGuid,
                new Dictionary<string, string>
                {
                    [DoNotShowPropertyName] = suppressed ? "True" : "False"
                });
            _logger.LogInformation("Persisted {Property} = {Value} on plugin item.", DoNotShowPropertyName, suppressed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write {Property} to plugin item.", DoNotShowPropertyName);
        }
    }

    internal static bool IsLocalAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Compares each claim value of the current Windows identity with the string form of the
        // built-in Administrators SID.
        return identity.Claims.Any(c => c.Value == adminSid.Value);
    }
}
