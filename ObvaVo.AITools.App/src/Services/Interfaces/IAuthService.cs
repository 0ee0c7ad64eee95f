using System.Threading.Tasks;

namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Interface for authentication service
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Ensures the user is authenticated, prompting for credentials if needed.
    /// Returns the access token upon successful authentication, null if cancelled.
    /// </summary>
    Task<string?> EnsureAuthenticatedAsync();

    /// <summary>
    /// Deactivates the license and clears cached tokens
    /// Returns true if deactivation was successful, false otherwise
    /// </summary>
    Task<bool> DeactivateAsync();

    /// <summary>
    /// Refreshes license state by re-checking the PubNub extension list
    /// </summary>
    Task RefreshLicenseStateAsync();

    bool IsLicenseActivated { get; }
    bool IsBoostEnabled { get; }
    bool RequiresUpgrade { get; }
    /// <summary>
    /// Null means no failure is recorded: the license is activated, or no attempt has failed yet.
    /// Unknown is a real rejection that has no specific cause.
    /// </summary>
    ActivationFailureReason? LastActivationFailure { get; }
    void Logout();
    int SubscriptionRank { get; }
    string SubscriptionDisplayName { get; }
    string? GetCachedToken();
}
