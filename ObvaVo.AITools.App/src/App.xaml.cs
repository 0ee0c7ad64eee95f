using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.Services.Commands;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Services;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Extensions.Logging;
using ObvaVo.AITools.App.Views;

namespace ObvaVo.AITools.App;

public partial class App : System.Windows.Application
{
    private ServiceProvider _serviceProvider = null!;
    private ObvaVo.AITools.App.Views.EngagementsPanelWindow? _earlyPanel;
    private NotifyIcon? _trayIcon;

    private const string TrayIconTooltip = "ObvaVo AI Tools";
    private const string EulaUrl = "https://www.software-vendor.example/EULA/";
    private const string PrivacyPolicyUrl = "https://www.raldanix.com/privacy-policy";
    private const string TermsOfServiceUrl = "https://www.raldanix.com/terms-of-service";

    public App()
    {
        try
        {
            var args = Environment.GetCommandLineArgs();
            var isCommandMode = args.Length > 1;

            // GetCommandLineArgs includes the executable path, so more than one entry means user
            // arguments were passed. This agrees with e.Args.Length in OnStartup, so the early
            // panel exists exactly when OnStartup takes the sidebar path.
            if (isCommandMode && TryForwardAndExit(args.Skip(1).ToArray()))
                return;

            if (!isCommandMode)
            {
                // Created only in sidebar mode and before the service provider is built, so the
                // panel window is already showing while services are configured.
                // StartSidebarModeAsync relies on this field being non-null.
                _earlyPanel = new ObvaVo.AITools.App.Views.EngagementsPanelWindow
                {
                    EngagementsPanelUrl = "https://hub.talnerix.com/ps-panel-engagement",
                    WindowState = System.Windows.WindowState.Minimized
                };
                _earlyPanel.Show();
            }

            _serviceProvider = ServiceConfiguration.ConfigureServices();
            InstallGlobalExceptionHandlers();
            TryCleanupLegacyLocalData();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"ObvaVo AI Tools failed to start.\n\n{ex.GetType().Name}: {ex.Message}",
                "ObvaVo AI Tools",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Rethrown after the message box so a failed startup still ends the process instead of
            // running half-built.
            throw;
        }
    }

    private void InstallGlobalExceptionHandlers()
    {
        var reporter = _serviceProvider.GetRequiredService<IErrorReporter>();

        // WinForms message loop uncaught handler (we run a NotifyIcon in the tray).
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException);

        System.Windows.Forms.Application.ThreadException += (_, e) =>
            reporter.Report(e.Exception, "WinForms.ThreadException");

        // WPF dispatcher-level handler — most XAML event handlers run here.
        DispatcherUnhandledException += (_, e) =>
        {
            reporter.Report(e.Exception, "DispatcherUnhandledException", isCrash: true);
            // Marking it handled keeps the dispatcher and tray running after the report. The event
            // is still recorded as a crash.
            e.Handled = true;
        };

        // CLR-level handler (background threads, fallback.)
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is not always an Exception; such objects are not reported. The CLR
            // still ends the process after this handler returns.
            if (e.ExceptionObject is Exception ex)
                reporter.Report(ex, "AppDomain.UnhandledException");
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            reporter.Report(e.Exception, "TaskScheduler.UnobservedTaskException");
            // Marking the exception observed keeps it from being escalated after it has been
            // reported.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Sweeps a deprecated local-data folder. Safe to call on every startup launch — it silently
    /// no-ops when the folder is already gone.
    /// </summary>
    private static void TryCleanupLegacyLocalData()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var legacyFolder = Path.Combine(localAppData, "ObvaVo", "BelveRia");
            // The existence check plus the catch cover a folder that is missing, locked, or
            // removed during the delete.
            if (Directory.Exists(legacyFolder))
                Directory.Delete(legacyFolder, recursive: true);
        }
        catch
        {
            // Best-effort — never block startup over cleanup of an obsolete folder.
        }
    }

    private static bool TryForwardAndExit(string[] args)
    {
        if (!SingleInstanceService.TryForwardCommand(args))
            return false;

        // Environment.Exit ends the process, so the return below is not reached in practice.
        Environment.Exit((int)ExitCode.TargetWindowNotFound);
        return true;
    }

    /// <summary>
    /// async void: an exception escaping either mode is rethrown on the dispatcher and reaches
    /// DispatcherUnhandledException.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var singleInstance = _serviceProvider.GetRequiredService<ISingleInstanceService>();

        if (e.Args.Length == 0)
        {
            await StartSidebarModeAsync(singleInstance);
        }
        else
        {
            await StartCommandModeAsync(singleInstance, e.Args);
        }
    }

    private async Task StartSidebarModeAsync(ISingleInstanceService singleInstance)
    {
        // Another instance already owns the sidebar. The early panel is closed and this process
        // exits with success instead of showing a second tray icon.
        if (!singleInstance.TryAcquire())
        {
            _earlyPanel?.Close();
            // Exit code Success, because another instance is already serving the user.
            Shutdown((int)ExitCode.Success);
            return;
        }

        TrackPluginLaunch();

        // The task is not awaited, so WebView2 environment creation overlaps the rest of startup.
        WebView2EnvironmentCache.GetOrCreateAsync();

        var parentWatcher = _serviceProvider.GetRequiredService<IParentProcessWatcher>();
        parentWatcher.ParentExited += OnParentObvaVoExited;
        parentWatcher.Start();

        // Non-null here because the constructor creates the panel whenever there are no arguments.
        var panel = _earlyPanel!;
        panel.Logger = _serviceProvider.GetService<ILoggerFactory>()?.CreateLogger<ObvaVo.AITools.App.Views.EngagementsPanelWindow>();
        ObvaVoWindowHelper.Logger = _serviceProvider.GetService<ILoggerFactory>()?.CreateLogger(typeof(ObvaVoWindowHelper));

        var menu = new ThemedContextMenuStrip();
        var palette = menu.Palette;

        // Disabled status row — shows the user's current state (Up to Date / Disconnected).
        // Displayed as a non-interactive menu item.
        var statusItem = new ToolStripMenuItem("ObvaVo AI Tools")
        {
            Padding = new System.Windows.Forms.Padding(8, 6, 16, 6),
            Margin = new System.Windows.Forms.Padding(0),
            Enabled = false,
            Image = CreateStatusDot(connected: false),
            ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None,
            Font = new Font("Segoe UI", 9F)
        };
        menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());

        // Activate / Deactivate — label and behavior depend on current plugin state:
        //   - cached license present      → Deactivate (network up: server-synced)
        //                                                (network down: manual browser fallback)
        //   - no cached license           → Activate (opens the PS panel)
        var licenseItem = new ToolStripMenuItem("Deactivate BelveRia™ AI Tools")
        {
            Padding = new System.Windows.Forms.Padding(8, 4, 16, 4),
            Margin = new System.Windows.Forms.Padding(0),
            Image = CreateLicenseIcon(palette.Foreground),
            ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None,
            ImageAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 9F)
        };
        licenseItem.Click += async (_, _) => await HandleLicenseActionAsync();
        menu.Items.Add(licenseItem);

        var updateItem = new ToolStripMenuItem("Check for Updates")
        {
            Padding = new System.Windows.Forms.Padding(8, 4, 16, 4),
            Margin = new System.Windows.Forms.Padding(0),
            Image = CreateUpdateIcon(palette.Foreground),
            ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None,
            ImageAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 9F)
        };
        updateItem.Click += async (_, _) => await CheckForUpdateFromTrayAsync();
        menu.Items.Add(updateItem);

        menu.Items.Add(new ToolStripSeparator());

        // Legal links — open the user's default browser to the relevant page.
        menu.Items.Add(CreateLinkMenuItem("End User License Agreement", EulaUrl));
        menu.Items.Add(CreateLinkMenuItem("Privacy Policy", PrivacyPolicyUrl));
        menu.Items.Add(CreateLinkMenuItem("Terms of Service", TermsOfServiceUrl));

        // Refresh dynamic items (status row + license action label) whenever the
        // context menu is about to open. Both reflect long-lived plugin state so a
        // single Opening hook is the lowest-cost way to keep them in sync without
        // requiring periodic timers.
        menu.Opening += (_, _) =>
        {
            bool activated;
            try
            {
                activated = _serviceProvider.GetService<IObvaVoService>()?.IsActivated ?? false;
            }
            catch (Exception ex)
            {
                _serviceProvider.GetService<ILogger<App>>()?.LogWarning(ex, "Tray menu: ObvaVo COM unreachable, showing Disconnected state");
                activated = false;
            }
            var authService = _serviceProvider.GetService<IAuthService>();
            var subscriptionLabel = authService?.SubscriptionDisplayName ?? "ObvaVo";
            var hasLicense = authService?.IsLicenseActivated ?? false;
            var hasNetwork = NetworkInterface.GetIsNetworkAvailable();

            // Example: label "Pro", activated, licensed and network up gives "Pro  Up to Date"
            // (two spaces) and "Deactivate BelveRia™ AI Tools".
            var (statusText, licenseText) = ComputeTrayMenuLabels(
                subscriptionLabel, activated, hasLicense, hasNetwork);

            statusItem.Text = statusText;
            // The dot is drawn anew each time, so the one it replaces is released.
            var previousDot = statusItem.Image;
            statusItem.Image = CreateStatusDot(activated);
            previousDot?.Dispose();

            licenseItem.Text = licenseText;
        };

        _trayIcon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Text = TrayIconTooltip,
            ContextMenuStrip = menu,
            Visible = true
        };

        var appLogger = _serviceProvider.GetService<ILogger<App>>();
        var startupTimer = System.Diagnostics.Stopwatch.StartNew();

        // Start listening for named pipe commands HERE — before the next awaits.
        // PluginCommands writes "ai-tools <cli-command>" in parallel after launching
        // the process; if we don't catch those in time, the forwarded command is lost.
        // Everything below that only needs to enrich startup UX (update check, auth
        // refresh) is deferred to a background task so a slow network can't starve
        // this listener.
        singleInstance.StartListening(OnCommandReceivedAsync);
        appLogger?.LogInformation("Sidebar startup phase: pipe listener up at {ElapsedMs}ms", startupTimer.ElapsedMilliseconds);

        // The task is discarded and never awaited. Each phase inside catches its own exceptions,
        // so a slow or failing network only delays those phases, never the pipe listener or the
        // panel.
        _ = RunStartupBackgroundAsync(appLogger, startupTimer);

        // The sidebar lives until the panel closes. Shutdown then runs the seat release as its
        // pre-shutdown step, and the hard deadline ends the process even if that release stalls.
        await panel.WaitForCloseAsync();

        // Pair the panel close with an explicit /deactivate so the seat is freed before exit.
        // The bounded shutdown wrapper guarantees process termination even if
        // /deactivate hangs.
        BoundedShutdown.Initiate(
            exitCode: (int)ExitCode.Success,
            hardDeadline: ShutdownCommand.HardDeadline,
            preShutdownAction: TryReleaseActivationSeatAsync);
    }

    // Releases the activation seat if the user is still licensed-activated when
    // the panel closes. Best-effort: never throws.
    private async Task TryReleaseActivationSeatAsync()
    {
        try
        {
            var authService = _serviceProvider.GetService<IAuthService>();
            // Only an activated license is released. Any failure is logged and swallowed so the
            // shutdown that awaits this step still proceeds.
            if (authService != null && authService.IsLicenseActivated)
                await authService.DeactivateAsync();
        }
        catch (Exception ex)
        {
            _serviceProvider.GetService<ILogger<App>>()?.LogWarning(ex, "License release on shutdown failed");
        }
    }

    private void TrackPluginLaunch()
    {
        try
        {
            var pendoService = _serviceProvider.GetRequiredService<IPendoAnalyticsService>();
            var authService = _serviceProvider.GetRequiredService<IAuthService>();

            var jwt = authService.GetCachedToken();
            // The visitor context is set only when the cached token yields a user id. The launch
            // event is tracked either way, and any failure is ignored so analytics never blocks
            // startup.
            if (!string.IsNullOrEmpty(jwt))
            {
                var userId = JwtEntitlementValidator.GetUserId(jwt);
                if (!string.IsNullOrEmpty(userId))
                    pendoService.SetVisitorContext(userId);
            }

            pendoService.TrackEvent("Plugin Launch",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["environment"] = "Production"
                },
                syntheticUrl: "belveria://launch");
        }
        catch
        {
        }
    }

    private async Task StartCommandModeAsync(ISingleInstanceService singleInstance, string[] args)
    {
        // A running instance gets the command over the pipe and this process exits. If sending
        // throws, the command runs in this process instead.
        if (singleInstance.IsAlreadyRunning())
        {
            try
            {
                await singleInstance.SendCommandAsync(args);
                Shutdown((int)ExitCode.TargetWindowNotFound);
            }
            catch
            {
                await DispatchDirectlyAsync(args);
            }
            return;
        }

        await DispatchDirectlyAsync(args);
    }

    private async Task RunStartupBackgroundAsync(ILogger<App>? appLogger, System.Diagnostics.Stopwatch startupTimer)
    {
        // Each phase has its own try, so a failed upgrade URL fetch or update check never skips
        // the license refresh that follows.
        try
        {
            await _serviceProvider.GetRequiredService<UpdateManager>()
                .FetchUpgradeUrlAsync(default);
        }
        catch (Exception ex)
        {
            appLogger?.LogWarning(ex, "Startup upgrade URL fetch failed");
        }

        // Phase time is the difference of two readings on one stopwatch. Example: start at 120ms
        // and end at 950ms logs 830ms, total 950ms.
        var updatePhaseStart = startupTimer.ElapsedMilliseconds;
        try
        {
            await CheckForUpdatesOnStartupAsync();
        }
        catch (Exception ex)
        {
            appLogger?.LogWarning(ex, "Startup update check failed");
        }
        appLogger?.LogInformation("Sidebar startup phase: update check finished in {PhaseMs}ms (total {ElapsedMs}ms)",
            startupTimer.ElapsedMilliseconds - updatePhaseStart, startupTimer.ElapsedMilliseconds);

        var licensePhaseStart = startupTimer.ElapsedMilliseconds;
        try
        {
            var authService = _serviceProvider.GetService<IAuthService>();
            if (authService != null)
                await authService.RefreshLicenseStateAsync();
        }
        catch (Exception ex)
        {
            appLogger?.LogWarning(ex, "Startup license refresh failed");
        }
        appLogger?.LogInformation("Sidebar startup phase: license refresh finished in {PhaseMs}ms (total {ElapsedMs}ms)",
            startupTimer.ElapsedMilliseconds - licensePhaseStart, startupTimer.ElapsedMilliseconds);
    }

    private async Task DispatchDirectlyAsync(string[] args)
    {
        WebView2EnvironmentCache.GetOrCreateAsync();

        try
        {
            await _serviceProvider.GetRequiredService<UpdateManager>().FetchUpgradeUrlAsync(default);
        }
        catch
        {
        }

        var dispatcher = _serviceProvider.GetRequiredService<ICommandDispatcher>();
        int exitCode = await dispatcher.DispatchAsync(args);
        // The process exit code is whatever the dispatched command returned.
        Shutdown(exitCode);
    }

    /// <summary>
    /// Tray “Check for updates” — runs the same NetSparkle flow as startup but surfaces a dialog when
    /// there is no feed entry (so the menu item is never a silent no-op).
    /// </summary>
    private Task CheckForUpdateFromTrayAsync() => RunUpdateFlowAsync(fromTray: true);

    /// <summary>
    /// Startup path: runs an update check against the NetSparkle feed.
    /// Surfaces the styled update dialog if an update is found and the user hasn't skipped it.
    /// Silent no-op when there is no update.
    /// </summary>
    private async Task CheckForUpdatesOnStartupAsync()
    {
        await RunUpdateFlowAsync(fromTray: false);
    }

    /// <summary>
    /// Shared update flow used by both the startup check (fromTray=false) and the
    /// tray-menu “Check for updates” item (fromTray=true). Differs in how
    /// non-results and user suppressions are handled.
    /// </summary>
    private async Task RunUpdateFlowAsync(bool fromTray)
    {
        var updateManager = _serviceProvider.GetRequiredService<UpdateManager>();
        var notifications = _serviceProvider.GetRequiredService<INotificationService>();

        var obvaVoService = _serviceProvider.GetService<IObvaVoService>();
        var mainHandle = obvaVoService?.ResolvedWindowHandle ?? IntPtr.Zero;

        // Respect the user's Settings > Notifications preference for the *startup* check —
        // auto-trigger paths stay silent when the user has opted out, but an explicit tray-menu
        // invocation still runs.
        if (!fromTray && obvaVoService != null && UpdateCommand.AreUpdateNotificationsDisabled(obvaVoService))
        {
            _serviceProvider.GetService<ILogger<App>>()
                ?.LogInformation("Startup update prompt suppressed: Settings > Notifications is 'Do not notify me of updates'.");
            return;
        }

        // An already downloaded update goes straight to the install prompt, without a feed check
        // and before the skipped-version test below.
        var pending = updateManager.GetPendingUpdate();
        if (pending != null)
        {
            ShowInstallConfirmation(updateManager, pending, mainHandle);
            return;
        }

        var item = await updateManager.CheckForUpdateAsync();

        if (item == null)
        {
            if (fromTray)
            {
                var noUpdates = new ObvaVo.AITools.App.Views.NoUpdatesDialog();
                noUpdates.SetOwnerFromHandle(mainHandle);
                noUpdates.ShowDialog();
            }

            return;
        }

        // “Do not show me this again” applies to the same version only.
        // Tray-initiated checks still show the dialog so the user can re-install a skipped
        // release if they changed their mind.
        if (!fromTray && updateManager.IsVersionSkipped(item.Version))
        {
            _serviceProvider.GetService<ILogger<App>>()
                ?.LogInformation("Startup update prompt suppressed: version {Version} was marked 'Do not show me this again'.", item.Version);
            return;
        }

        // Pass the admin flag down so the Upgrade button stays hidden for non-admin users;
        // the user can still close the dialog cleanly (skip flow, X).
        var updateDialog = new ObvaVo.AITools.App.Views.AIUpdatesDialog(UpdateCommand.IsLocalAdmin());
        updateDialog.SetOwnerFromHandle(mainHandle);
        updateDialog.ShowDialog();

        if (!updateDialog.UpgradeRequested)
        {
            if (updateDialog.DoNotShowAgain)
                updateManager.WriteSkippedUpdateMarker(item.Version);
            return;
        }

        // -1 marks the initial state before any progress value arrives.
        notifications.ShowDownloadProgress("Starting download…", -1);
        // p is a fraction from 0 to 1, and NaN stands for an unknown total. Example: 0.42 shows
        // "Downloading update… 42%". Progress<T> posts to the thread that created it, here the UI
        // thread.
        var progress = new System.Progress<double>(p =>
        {
            if (double.IsNaN(p))
                notifications.ShowDownloadProgress("Downloading update…", double.NaN);
            else
                notifications.ShowDownloadProgress($"Downloading update… {p * 100:F0}%", p);
        });

        PendingUpdate? downloaded = await updateManager.DownloadAndAwaitAsync(item, progress);
        // The progress toast is dismissed before the result is checked, so it closes on both
        // success and failure.
        notifications.Dismiss();

        if (downloaded == null)
        {
            notifications.ShowError("Update download failed.");
            return;
        }

        ShowInstallConfirmation(updateManager, downloaded, mainHandle);
    }

    private static void ShowInstallConfirmation(ObvaVo.AITools.App.Services.UpdateManager updateManager, ObvaVo.AITools.App.Services.PendingUpdate pending, nint mainHandle)
    {
        // Non-admins still see the dialog, but nothing is installed unless the user is admin and
        // also chose Upgrade.
        bool isAdmin = UpdateCommand.IsLocalAdmin();
        var ready = new ObvaVo.AITools.App.Views.UpdateNotificationDialog(pending.Version, isAdmin);
        ready.SetOwnerFromHandle(mainHandle);
        ready.ShowDialog();

        // Defense-in-depth: only proceed to InstallPendingUpdate when BOTH
        // (a) the user clicked Upgrade and (b) we're actually admin.
        if (!isAdmin)
            return;

        if (!ready.UpgradeRequested)
            return;

        // The skip marker is cleared before installing, so an earlier "Do not show me this again"
        // does not hide later prompts.
        updateManager.ClearSkippedUpdate();
        // A false result is reported to the user as a signature verification failure.
        if (!updateManager.InstallPendingUpdate(pending))
        {
            System.Windows.MessageBox.Show(
                "The update installer could not be verified.\n\nThe installer's digital signature is missing or invalid. Please try again later or contact support if the problem persists.",
                "Update Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async Task OnCommandReceivedAsync(string[] args)
    {
        var dispatcher = _serviceProvider.GetRequiredService<ICommandDispatcher>();
        await dispatcher.DispatchAsync(args);
    }

    private void OnParentObvaVoExited(object? sender, EventArgs e)
    {
        // Single path: parent-death → bounded graceful shutdown. The bounded wrapper
        // hard-kills the process if anything in the chain stalls past
        // ShutdownCommand.HardDeadline, so the user never sees a hung UI.
        var appLogger = _serviceProvider.GetService<ILogger<App>>();
        appLogger?.LogInformation("Parent ObvaVo exited — initiating bounded shutdown.");
        BoundedShutdown.Initiate(
            exitCode: (int)ExitCode.Success,
            hardDeadline: ShutdownCommand.HardDeadline);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Best-effort: clear the local license session on exit.
        try
        {
            // Local license session is cleared first, while the service provider is still alive.
            _serviceProvider.GetService<IAuthService>()?.Logout();
        }
        catch { /* never block exit */ }

        _serviceProvider.GetService<ISingleInstanceService>()?.Dispose();

        // In command mode (no early panel), restore ObvaVo's cursor state on exit.
        try
        {
            // A null early panel means command mode; only then is the ObvaVo cursor state
            // restored.
            if (_earlyPanel == null)
            {
                _serviceProvider.GetService<IObvaVoService>()?.RestoreCursorState();
            }
        }
        catch
        {
        }

        if (_trayIcon != null)
        {
            // Hiding before Dispose removes the icon from the notification area at once instead of
            // leaving a stale icon.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }

        // Disposed last because every step above resolves services from it.
        _serviceProvider.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Builds the "Check for Updates" menu item icon by drawing a Segoe MDL2 Assets glyph
    /// into a 16×16 buffer with TextRenderer.DrawText in the given foreground color.
    /// </summary>
    private static Image CreateUpdateIcon(System.Drawing.Color foreground)
    {
        // The caller owns the returned bitmap; it stays referenced by the menu item for the menu's
        // lifetime.
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // A 14px glyph centered in the 16×16 box leaves a one-pixel margin on each side.
        using var font = new Font("Segoe MDL2 Assets", 14F, GraphicsUnit.Pixel);
        TextRenderer.DrawText(
            g,
            "\uE72C",
            font,
            new Rectangle(0, 0, 16, 16),
            foreground,
            System.Drawing.Color.Transparent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        return bmp;
    }

    /// <summary>
    /// Builds a clickable legal-link menu item that opens the URL in the user's default browser.
    /// </summary>
    private static ToolStripMenuItem CreateLinkMenuItem(string text, string url)
    {
        var item = new ToolStripMenuItem(text)
        {
            Padding = new System.Windows.Forms.Padding(8, 4, 16, 4),
            Margin = new System.Windows.Forms.Padding(0),
            Font = new Font("Segoe UI", 9F)
        };
        item.Click += (_, _) =>
        {
            // Shell execute opens the address in the default browser. Launch failures are ignored,
            // so the menu click has no visible effect.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch { }
        };
        return item;
    }

    /// <summary>
    /// Pure label-composition for the tray menu's Status row and License row.
    /// Extracted as a static helper so it is unit-testable without WinForms.
    ///
    /// Status:
    ///   activated=true   → "{Sub}  Up to Date"
    ///   activated=false  → "{Sub}  Disconnected"
    /// License:
    ///   hasLicense=true,  net  → "Deactivate BelveRia™ AI Tools"
    ///   hasLicense=true,  down → "Manually Deactivate BelveRia™ AI Tools"
    ///   hasLicense=false       → "Activate BelveRia™ AI Tools"
    /// </summary>
    internal static (string Status, string License) ComputeTrayMenuLabels(
        string subscriptionLabel,
        bool activated,
        bool hasLicense,
        bool hasNetwork)
    {
        string statusText = activated
            ? subscriptionLabel + "  Up to Date"
            : subscriptionLabel + "  Disconnected";

        string licenseText;
        // Without network the label offers manual deactivation, matching HandleLicenseActionAsync,
        // which takes the manual path when no network is available.
        if (hasLicense) licenseText = hasNetwork
            ? "Deactivate BelveRia™ AI Tools"
            : "Manually Deactivate BelveRia™ AI Tools";
        else licenseText = "Activate BelveRia™ AI Tools";

        return (statusText, licenseText);
    }

    /// <summary>
    /// Renders a 12×12 filled circle icon (green = connected, red = disconnected)
    /// for the tray context menu's Status header.
    /// </summary>
    private static Image CreateStatusDot(bool connected)
    {
        // 12×12 buffer with a small inset so the anti-aliased circle doesn't
        // bleed against the menu's left edge / checkmark gutter.
        var bmp = new Bitmap(12, 12);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var color = connected
            ? System.Drawing.Color.FromArgb(0x44, 0xBD, 0x32)
            : System.Drawing.Color.FromArgb(0xC8, 0x3C, 0x3C);
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 1, 1, 10, 10);
        return bmp;
    }

    /// <summary>
    /// Builds the Activate/Deactivate menu item icon from a Segoe MDL2 Assets glyph.
    /// Same TextRenderer.DrawText rendering approach as CreateUpdateIcon.
    /// </summary>
    private static Image CreateLicenseIcon(System.Drawing.Color foreground)
    {
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = new Font("Segoe MDL2 Assets", 14F, GraphicsUnit.Pixel);
        TextRenderer.DrawText(
            g,
            "\uE8D7",
            font,
            new Rectangle(0, 0, 16, 16),
            foreground,
            System.Drawing.Color.Transparent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        return bmp;
    }

    private async Task HandleLicenseActionAsync()
    {
        // Every exception is swallowed so a failed license action from the tray never reaches the
        // global error handlers.
        try
        {
            var authService = _serviceProvider.GetService<IAuthService>();
            if (authService == null)
                return;

            if (!authService.IsLicenseActivated)
            {
                // Activate: open the same PS auth panel the toolbar "Launch AI Tools"
                // button opens. Returns the raw grant string on a paid handoff, or "" if
                // the user cancelled the panel.
                var planService = _serviceProvider.GetService<IObvaVoService>();

                // An AI tool is mid-run — refuse rather than yank the panel away and
                // interrupt the user's work. Re-evaluated at click time so the user
                // can retry as soon as they finish.
                if (_serviceProvider.GetService<IAIToolRunState>()?.CurrentToolDisplayName != null)
                {
                    var notifications = _serviceProvider.GetService<INotificationService>();
                    notifications?.ShowInfo(PluginBusyException.DefaultMessage);
                    return;
                }

                // A false result from PromptActivation ends the action with no message.
                if (planService != null && !planService.PromptActivation())
                    return;

                // Null means activation did not complete. The failure dialog appears only when a
                // reason was recorded; otherwise the action ends silently.
                if (await authService.EnsureAuthenticatedAsync() != null)
                {
                    var notifications = _serviceProvider.GetService<INotificationService>();
                    notifications?.ShowSuccess("AI Tools activated successfully.");
                }
                else if (authService.LastActivationFailure is { } reason)
                {
                    // Single follow-up modal explaining the best next step for THIS failure —
                    // contact rep / check internet / retry. Every reason is recoverable, so no
                    // branch should suggest a full restart.
                    var dialog = new ActivationFailureDialog(reason);
                    dialog.SetOwnerFromHandle(planService?.ResolvedWindowHandle ?? IntPtr.Zero);
                    dialog.ShowDialog();
                }
                return;
            }

            // Deactivate path. Don't allow network deactivation while a Takeoff
            // or Spec tool is running — the user's in-flight export could lose its
            // license context mid-write.
            var runState = _serviceProvider.GetService<IAIToolRunState>();
            var inFlightLabel = runState?.CurrentToolDisplayName;
            // The running-tool check comes before any network check, so neither server nor manual
            // deactivation starts while a tool run is in flight.
            if (inFlightLabel != null)
            {
                var planService = _serviceProvider.GetService<IObvaVoService>();
                var dialog = new AIToolBusyDialog(inFlightLabel, "Logout");
                dialog.SetOwnerFromHandle(planService?.ResolvedWindowHandle ?? IntPtr.Zero);
                dialog.ShowDialog();
                return;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                HandleManualDeactivation(authService);
                return;
            }

            // A failed server deactivation falls back to the same manual flow as having no
            // network.
            bool success = await authService.DeactivateAsync();
            if (success)
            {
                var notifications = _serviceProvider.GetService<INotificationService>();
                notifications?.ShowSuccess("AI Tools deactivated successfully.");
            }
            else
            {
                HandleManualDeactivation(authService);
            }
        }
        catch
        {
        }
    }

    private void HandleManualDeactivation(IAuthService authService)
    {
        // The code is copied and shown only when a stored unlock code exists. The browser opens
        // and the local state is logged out in either case.
        string? rawCode = ObvaVo.AITools.App.Helpers.ActivationStateStore.GetUnlockCode();
        string? encryptedUrl = !string.IsNullOrEmpty(rawCode)
            ? ObvaVo.AITools.App.Helpers.CodeEncryptor.Encrypt(rawCode)
            : null;

        if (!string.IsNullOrEmpty(encryptedUrl))
        {
            System.Windows.Clipboard.SetText(encryptedUrl);

            System.Windows.MessageBox.Show(
                $"Automatic deactivation failed. Please deactivate manually.\n\n" +
                $"Your deactivation code has been copied to the clipboard:\n\n{encryptedUrl}\n\n" +
                $"A browser will open where you can enter this code.",
                "Manual Deactivation Required",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://www.software-vendor.example/removelicense/",
            UseShellExecute = true
        });

        // Return local license state to "fresh install" so the user's next launch
        // shows the panel again.
        authService.Logout();
    }
}
