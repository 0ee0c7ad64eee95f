/*
 * Logs the user out. It tracks a logout event, asks the auth service to log out, logs that stored
 * credentials were removed and shows an info notice. It declares that it needs no auth, ignores
 * its token and arguments, and returns Success.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services.Commands;

public class LogoutCommand : IPluginCommand
{
    private readonly IAuthService _authService;
    private readonly INotificationService _notifications;
    private readonly IPendoAnalyticsService _analytics;
    private readonly ILogger<LogoutCommand> _logger;

    public string Name => "logout";

    public bool RequiresAuth => false;

    public string? DisplayName => "Logout";

    public LogoutCommand(
        IAuthService authService,
        INotificationService notifications,
        IPendoAnalyticsService analytics,
        ILogger<LogoutCommand>? logger = null)
    {
        _authService = authService;
        _notifications = notifications;
        _analytics = analytics;
        _logger = logger ?? NullLogger<LogoutCommand>.Instance;
    }

    public Task<int> ExecuteAsync(string? authToken, string[] args)
    {
        _analytics.TrackEvent("Session | Logout", null, "belveria://session/logout");
        _authService.Logout();
        _logger.LogInformation("User logged out — stored credentials removed");
        _notifications.ShowInfo("You have been logged out.");

        // Nothing here awaits, so an exception from any call above is thrown straight from
        // ExecuteAsync rather than placed in the returned task.
        return Task.FromResult((int)ExitCode.Success);
    }
}
