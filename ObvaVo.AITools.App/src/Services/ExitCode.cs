namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Named exit codes the commands and the app return. Each takes its number from its twin in
/// <see cref="ExitCodes"/>, so the two can never drift apart.
/// </summary>
public enum ExitCode
{
    Success = ExitCodes.Success,
    OperationCancelled = ExitCodes.AuthCancelled,
    RequestFailed = ExitCodes.CommandFailed,
    PluginUpdateAvailable = ExitCodes.UpdateInstalled,
    VersionMismatch = ExitCodes.NoUpdateAvailable,
    TargetWindowNotFound = ExitCodes.CommandForwarded,
}
