/*
 * Reads appsettings.json from the app's base directory, passes its licence-server public key to
 * CodeEncryptor, and registers the host bridge, licensing, analytics, update, cloud clients, AI
 * services and commands in one container. The loaded settings object is captured by the factory
 * lambdas, so every base URL is fixed when the container is built. A factory runs only on the
 * first resolve of its service. Each command is added as another IPluginCommand, and the
 * dispatcher receives them all together.
 */
using System.IO;
using Activations.SDK.Interfaces;
using Activations.SDK.Services;
using BelveRia.SDK.Clients;
using BelveRia.SDK.Interfaces;
using FileService.SDK.Interfaces;
using FileService.SDK.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObvaVo.AITools.App.Configuration;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Commands;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.Views;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// The app's composition root. Everything is a singleton: one process serves one user, and the
/// run-state slot, tokens and overlays must be shared by the tray and every command.
/// </summary>
public static class ServiceConfiguration
{
    public const string SettingsFileName = "appsettings.json";

    public static ServiceProvider ConfigureServices()
    {
        var settings = AppSettings.Load(Path.Combine(AppContext.BaseDirectory, SettingsFileName));
        // The key goes into a static before the container exists, so whichever service first uses
        // it already sees it.
        CodeEncryptor.PublicKeyPem = settings.LicenseServerPublicKey;

        var services = new ServiceCollection();
        // Only the debug-output provider is added, and it drops anything below Information.
        services.AddLogging(builder => builder.AddDebug().SetMinimumLevel(LogLevel.Information));

        // Error dialogs are owned by the host window as the other dialogs are; an error raised
        // while the host can't be reached still shows its dialog, unowned.
        services.AddSingleton<IErrorReporter>(sp => new ErrorReporter(sp.GetService<ILogger<ErrorReporter>>(), () =>
        {
            // Both a failed resolve and a failed handle read fall back to 0, so building the owner
            // handle never throws while an error is being reported.
            try { return sp.GetService<IObvaVoService>()?.ResolvedWindowHandle ?? 0; }
            catch { return 0; }
        }));
        services.AddSingleton<ISingleInstanceService>(sp => new SingleInstanceService(sp.GetRequiredService<ILogger<SingleInstanceService>>()));
        services.AddSingleton<IParentProcessWatcher>(sp => new ParentProcessWatcher(sp.GetService<ILogger<ParentProcessWatcher>>()));
        services.AddSingleton<IAIToolRunState, AIToolRunState>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IUpdatingCanvasOverlay, UpdatingCanvasOverlay>();
        services.AddSingleton<IAutoBookmarkLinkingOverlay, AutoBookmarkLinkingOverlay>();

        // Connects to the running host on first use, not at start-up.
        services.AddSingleton<IObvaVoService>(sp => new ObvaVoService(sp.GetService<ILogger<ObvaVoService>>()));
        // Registered by type, so the container chooses the constructor and fills it from the
        // services above.
        services.AddSingleton<IObvaVoTransactions, ObvaVoTransactions>();

        services.AddSingleton<ICredentialStore, WindowsCredentialStore>();
        services.AddSingleton<IActivationsClient>(sp =>
            new ActivationsRestClient(settings.ActivationsBaseUrl, logger: sp.GetService<ILogger<ActivationsRestClient>>()));
        // The auth service is given the same host bridge instance that the dispatcher and the
        // commands receive.
        services.AddSingleton<IAuthService>(sp => new ActivationAuthService(
            sp.GetRequiredService<ICredentialStore>(),
            sp.GetRequiredService<IActivationsClient>(),
            sp.GetRequiredService<IObvaVoService>(),
            sp.GetRequiredService<ILogger<ActivationAuthService>>(),
            DialogHelpers.ShowWarningMessageBox));

        services.AddSingleton<IPendoAnalyticsService>(sp =>
            new PendoAnalyticsService(settings.AnalyticsBaseUrl, logger: sp.GetService<ILogger<PendoAnalyticsService>>()));
        // Registered under its concrete type only, so consumers must ask for UpdateManager itself.
        services.AddSingleton(sp => new UpdateManager(settings.UpdateFeedUrl, sp.GetService<ILogger<UpdateManager>>()));

        services.AddSingleton<IFileServiceClient>(sp =>
            new FileServiceClient(settings.FileServiceBaseUrl, logger: sp.GetService<ILogger<FileServiceClient>>()));
        // These three clients all take the same base URL, and each is built on its first resolve.
        services.AddSingleton<IBoostClient>(_ => new BoostClient(settings.BelveRiaApiBaseUrl));
        services.AddSingleton<ISseEventService>(_ => new SseEventService(settings.BelveRiaApiBaseUrl));
        services.AddSingleton<ICountAnythingClient>(_ => new CountAnythingClient(settings.BelveRiaApiBaseUrl));
        services.AddSingleton<AITakeoffService>();
        services.AddSingleton<ChangeTakeoffOrchestrator>();
        services.AddSingleton<TypeIconRegistry>();
        // A plain delegate is registered so its consumer needs no host reference; the bridge is
        // resolved inside the delegate on every call.
        services.AddSingleton<Func<string, CancellationToken, Task<IReadOnlyList<TakeoffNode>>>>(sp =>
            (itemClass, ct) => TemplateLoader.LoadTemplatesAsync(sp.GetRequiredService<IObvaVoService>(), itemClass, ct));

        // GetServices returns these in registration order, so this is the order in which the
        // dispatcher receives the commands.
        services.AddSingleton<IPluginCommand, AITakeoffCommand>();
        services.AddSingleton<IPluginCommand, AITakeoffAreaCommand>();
        services.AddSingleton<IPluginCommand, AITakeoffLinearCommand>();
        services.AddSingleton<IPluginCommand, AIAutoBookmarkCommand>();
        services.AddSingleton<IPluginCommand, AIAutoScaleCommand>();
        services.AddSingleton<IPluginCommand, AIAutoCountCommand>();
        services.AddSingleton<IPluginCommand, ChangeTakeoffCommand>();
        services.AddSingleton<IPluginCommand, UpdateCommand>();
        services.AddSingleton<IPluginCommand, LogoutCommand>();
        services.AddSingleton<IPluginCommand, ShutdownCommand>();

        // The dispatcher is built by hand because its logger argument is passed by name and may be
        // null.
        services.AddSingleton<ICommandDispatcher>(sp => new CommandDispatcher(
            sp.GetRequiredService<IAuthService>(),
            sp.GetServices<IPluginCommand>(),
            sp.GetRequiredService<IObvaVoService>(),
            sp.GetRequiredService<IAIToolRunState>(),
            sp.GetRequiredService<INotificationService>(),
            logger: sp.GetService<ILogger<CommandDispatcher>>()));

        // Disposing the returned provider disposes the singletons it created that are IDisposable.
        return services.BuildServiceProvider();
    }
}
