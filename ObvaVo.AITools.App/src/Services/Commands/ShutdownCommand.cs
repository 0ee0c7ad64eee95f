using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Schedules a bounded background teardown (license deactivation) and
/// returns immediately so the caller gets a Success response.
/// </summary>
public class ShutdownCommand : IPluginCommand
{
    /// <summary>
    /// Command that releases the license on shutdown without blocking the caller.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly ILogger<ShutdownCommand> _logger;

    public string Name => "shutdown";

    public bool RequiresAuth => false;

    public string? DisplayName => null;

    public ShutdownCommand(
        IAuthService authService,
        ILogger<ShutdownCommand>? logger = null)
    {
        _authService = authService;
        _logger = logger ?? NullLogger<ShutdownCommand>.Instance;
    }

    public Task<int> ExecuteAsync(string? authToken, string[] args)
    {
        _logger.LogInformation("Shutdown command received — initiating bounded shutdown");

        // Returns immediately; teardown runs in the background under the deadline.
        BoundedShutdown.Initiate(
            exitCode: (int)ExitCode.Success,
            hardDeadline: HardDeadline,
            teardown: TryDeactivateAsync);

        return Task.FromResult((int)ExitCode.Success);
    }

    /// <summary>
    /// Best-effort license release; failures are logged and ignored.
    /// </summary>
    private async Task TryDeactivateAsync()
    {
        try
        {
            // Deactivation is skipped when no license is active, so repeated shutdowns make no
            // extra calls.
            if (_authService.IsLicenseActivated)
            {
                await _authService.DeactivateAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License deactivation on shutdown failed");
        }
    }

    /// <summary>
    /// Upper bound handed to BoundedShutdown.
    /// </summary>
    internal static readonly TimeSpan HardDeadline = TimeSpan.FromSeconds(5);
}
