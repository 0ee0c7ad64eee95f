namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// A command the app runs from its arguments or a forwarded pipe message. The defaults describe the
/// common case (licensed, no feature flag, no AI-tool slot), so a command declares only what differs.
/// </summary>
public interface IPluginCommand
{
    /// <summary>The argument that selects the command, matched without regard to case.</summary>
    string Name { get; }

    /// <summary>Shown in the busy dialog and notifications; null when the command has no user-facing name.</summary>
    string? DisplayName => null;

    bool RequiresAuth => true;

    /// <summary>The licence token feature the command needs; null when any valid token will do.</summary>
    string? RequiredFeature => null;

    /// <summary>True for the AI tools, of which only one may run at a time.</summary>
    bool ClaimsAIToolSlot => false;

    /// <summary>Runs the command and returns the process exit code.</summary>
    Task<int> ExecuteAsync(string? authToken, string[] args);
}
