using System.Text.Json;
using ObvaVo.AITools.App.Services.Interfaces;
using NetSparkleUpdater.Enums;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// These values leave the process as exit codes, so keep existing numbers fixed. Only 0 is Success,
/// but 5, 6 and 8 are non-failure outcomes carried as non-zero codes.
/// </summary>
public static class ExitCodes
{
    public const int Success = 0;
    public const int NoCommand = 1;       // No command provided
    public const int UnknownCommand = 2;  // Unknown command
    public const int AuthCancelled = 3;   // Auth cancelled
    public const int CommandFailed = 4;   // Command failed to execute
    public const int UpdateInstalled = 5;  // Update was successfully installed
    public const int NoUpdateAvailable = 6; // No update available
    public const int Unauthorized = 7;     // Shortlive token rejected by EulaWebServer
    public const int CommandForwarded = 8; // Command forwarded to existing instance, not executed
    public const int Busy = 9;             // Another AI Tool is already running
}
