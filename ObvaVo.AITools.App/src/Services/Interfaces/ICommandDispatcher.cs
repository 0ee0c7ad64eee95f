using System.Threading.Tasks;

namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// The result is a process exit code. ExitCodes defines the values, with 0 meaning success.
/// </summary>
public interface ICommandDispatcher
{
    /// <summary>
    /// Dispatches the command-line arguments to the appropriate handler.
    /// </summary>
    /// <param name="args">The command-line arguments</param>
    /// <returns>Exit code to use when app exits</returns>
    Task<int> DispatchAsync(string[] args);
}
