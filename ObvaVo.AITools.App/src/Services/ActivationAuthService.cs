/*
 * Obtains and caches a session token for the AI tools by sending ObvaVo's encrypted activation
 * credentials and a generated machine ID to the activation service, and undoes that activation on
 * request. EnsureAuthenticatedAsync and RefreshLicenseStateAsync share one core routine. It tries
 * the cached token first, then calls the licenses endpoint and stores the returned token, unlock
 * code and edition. DeactivateAsync later needs that stored unlock code and edition, and on
 * success calls Logout to clear them along with the token. Subscription rank, boost state, the
 * upgrade flag and the last failure reason are instance state rewritten by these calls.
 */
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Interfaces;
using Activations.SDK.Interfaces;
using Activations.SDK.Models;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Authentication service that uses ObvaVo's activation credentials to obtain a Token JWT
/// via the Activations /Licenses endpoint. The token is cached and reused while it remains valid.
/// </summary>
public class ActivationAuthService : IAuthService
{
    /// <summary>
    /// Key under which the session token is saved, read and deleted in the credential store; every
    /// token access in this class goes through it.
    /// </summary>
    private const string CredentialTarget = "ObvaVo.AITools:BoostToken";
    private const int ExpiryBufferSeconds = 300;
    /// <summary>
    /// Subscriptions ranked at or above this value enable boost, both after a server response and
    /// when the rank is read back from a cached token.
    /// </summary>
    private const int BoostRankThreshold = 4;
    /// <summary>
    /// Compared case-insensitively against the server's failure message to detect the
    /// upgrade-required case.
    /// </summary>
    private const string UpgradeRequiredMessage = "Subscription upgrade required";

    private readonly ICredentialStore _credentialStore;
    private readonly IActivationsClient _activationsClient;
    private readonly IObvaVoService _obvaVo;
    private readonly ILogger<ActivationAuthService> _logger;
    /// <summary>
    /// Receives the message and the title; when it is null, no dialog is shown on any path.
    /// </summary>
    private readonly Action<string, string>? _showError;

    /// <summary>
    /// Starts true and is reset to true by Logout, so it reads true until a license response or a
    /// cached token supplies a rank.
    /// </summary>
    public bool IsBoostEnabled { get; private set; } = true;

    public ActivationAuthService(
        ICredentialStore credentialStore,
        IActivationsClient activationsClient,
        IObvaVoService obvaVo,
        ILogger<ActivationAuthService> logger,
        Action<string, string>? showError = null)
    {
        _credentialStore = credentialStore;
        _activationsClient = activationsClient;
        _obvaVo = obvaVo;
        _logger = logger;
        _showError = showError;
    }

    /// <summary>
    /// Only checks that a token exists and passes the expiry check, with no server call; unlike the
    /// fast path in EnsureAuthenticatedCoreAsync, it does not require a stored unlock code.
    /// </summary>
    public bool IsLicenseActivated
    {
        get
        {
            var token = _credentialStore.GetToken(CredentialTarget);
            return !string.IsNullOrEmpty(token) && !IsTokenExpired(token);
        }
    }

    /// <summary>
    /// Set only by the upgrade-required response; cleared at the start of each authentication
    /// attempt and by Logout.
    /// </summary>
    public bool RequiresUpgrade { get; private set; }

    /// <summary>
    /// Set only when the licenses call fails with a message other than the upgrade one; cleared at
    /// the start of each attempt and by Logout.
    /// </summary>
    public ActivationFailureReason? LastActivationFailure { get; private set; }

    /// <summary>
    /// 0 after Logout, 1 after an upgrade-required response, otherwise the rank from the server or
    /// from the cached token.
    /// </summary>
    public int SubscriptionRank { get; private set; }

    /// <summary>
    /// Human-readable subscription tier name derived from SubscriptionRank.
    /// </summary>
    public string SubscriptionDisplayName => SubscriptionRank switch
    {
        2 => "Standard",
        3 => "Essential",
        4 => "Advanced",
        5 => "Premium",
        _ => "ObvaVo"
    };

    /// <summary>
    /// Shows error dialogs through the injected callback and returns the token, or null on any
    /// failure.
    /// </summary>
    public Task<string?> EnsureAuthenticatedAsync()
    {
        return EnsureAuthenticatedCoreAsync(suppressDialogs: false);
    }

    /// <summary>
    /// Silent entitlement refresh — does the same work as <see cref="EnsureAuthenticatedAsync"/>
    /// but without surfacing any error dialogs.
    /// </summary>
    public async Task RefreshLicenseStateAsync()
    {
        await EnsureAuthenticatedCoreAsync(suppressDialogs: true);
    }

    /// <summary>
    /// Returns the session token or null; when it returns null, RequiresUpgrade or
    /// LastActivationFailure may explain why, since only some failures show a dialog.
    /// </summary>
    private async Task<string?> EnsureAuthenticatedCoreAsync(bool suppressDialogs)
    {
        // A null callback turns every showError?.Invoke below into a no-op, which is how the
        // silent refresh suppresses dialogs.
        var showError = suppressDialogs ? null : _showError;
        // Reset so that flags from a previous attempt never carry into this attempt's outcome.
        RequiresUpgrade = false;
        LastActivationFailure = null;

        // 1. Fast path: valid cached token AND local unlock code means activation already succeeded
        var token = _credentialStore.GetToken(CredentialTarget);
        // A valid token without a stored unlock code falls through to the server call, which can
        // then save a new unlock code.
        if (!string.IsNullOrEmpty(token) && !IsTokenExpired(token) && ActivationStateStore.HasUnlockCode())
        {
            _logger.LogDebug("Using cached BoostSessionToken");
            // Rank and boost state live only in memory, so on this path they are rebuilt from the
            // cached token.
            HydrateSubscriptionFromToken(token);
            return token;
        }

        // 2. Check ObvaVo is activated
        if (!_obvaVo.IsActivated)
        {
            _logger.LogWarning("ObvaVo is not activated");
            // Dialogs appear only here and for the credential, machine ID, connection and
            // missing-token failures; the upgrade and other server failures stay silent.
            showError?.Invoke("ObvaVo is not activated. Please activate ObvaVo Professional before using ObvaVo AI Tools.", "ObvaVo Not Activated");
            return null;
        }

        // 3. Get encrypted credentials from ObvaVo
        var credentials = _obvaVo.GetEncryptedActivationCredentials();
        if (credentials is null)
        {
            _logger.LogWarning("Unable to read ObvaVo activation credentials");
            showError?.Invoke("Unable to read activation credentials from ObvaVo. Please ensure ObvaVo is properly activated.", "Credentials Unavailable");
            return null;
        }

        // 4. Generate ComputerID
        var computerId = ComputerIdGenerator.Generate();
        // The machine ID is generated on each call rather than stored; deactivation generates it
        // the same way and sends it with the same credentials.
        if (string.IsNullOrEmpty(computerId))
        {
            _logger.LogWarning("Unable to generate ComputerID");
            showError?.Invoke("Unable to generate machine identifier. Please ensure ObvaVo is properly installed.", "Machine ID Error");
            return null;
        }

        _logger.LogDebug("Requesting BoostSessionToken from licenses endpoint");

        LicensesResponse response;
        try
        {
            // 5. Call /Licenses
            var request = new EncryptedLicensesRequest
            {
                EncryptedCustomer = credentials.EncryptedCustomer,
                EncryptedPin = credentials.EncryptedPin,
                ComputerID = computerId,
                Version = credentials.Version,
                Edition = credentials.Edition,
                ComputerName = Environment.MachineName
            };

            // Any exception, including network errors, is caught below and reported as a
            // connection problem.
            response = await _activationsClient.LicensesAsync(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Licenses request failed");
            showError?.Invoke("Unable to connect to the activation service. Please check your internet connection and try again.", "Connection Error");
            return null;
        }

        // Matched against the exact server message, ignoring case. Rank 1 shows as "ObvaVo" in
        // SubscriptionDisplayName. No dialog is shown on this path, and a caller can check
        // RequiresUpgrade instead.
        if (!response.Success
            && string.Equals(response.Message, UpgradeRequiredMessage, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Activation blocked: subscription upgrade required");
            RequiresUpgrade = true;
            IsBoostEnabled = false;
            SubscriptionRank = 1;
            return null;
        }

        // Other server failures show no dialog; the message is mapped to a reason instead, e.g.
        // "No seats available" becomes NoLicensesAvailable.
        if (!response.Success)
        {
            LastActivationFailure = MapMessageToFailureReason(response.Message);
            _logger.LogWarning("Licenses call failed: {Message} (reason: {Reason})", response.Message, LastActivationFailure);
            return null;
        }

        // Rank and boost state are set before the token check, so they reflect this response even
        // if no token comes with it. Example: rank 3 gives IsBoostEnabled false, rank 4 gives
        // true.
        SubscriptionRank = response.SubscriptionRank;
        _logger.LogInformation("License resolved: {Subscription} (rank {Rank})",
            response.SubscriptionName, response.SubscriptionRank);

        IsBoostEnabled = response.SubscriptionRank >= BoostRankThreshold;

        // A missing token returns null with a dialog but keeps the rank and boost state set above;
        // the token, unlock code and edition are not written.
        if (string.IsNullOrEmpty(response.BoostSessionToken))
        {
            _logger.LogWarning("Activation succeeded but no BoostSessionToken returned");
            showError?.Invoke("Activation succeeded but the activation service did not return a session token. Please try again or contact support.", "Activation Incomplete");
            return null;
        }

        // 6. Cache the BoostSessionToken
        _credentialStore.SaveTokens(CredentialTarget, response.BoostSessionToken, string.Empty);

        // 6b. Persist UnlockCode so it is available for deactivation.
        if (!string.IsNullOrEmpty(response.UnlockCode))
        {
            // When the response has no unlock code, nothing is written here, so a previously saved
            // code is not overwritten.
            ActivationStateStore.SaveUnlockCode(response.UnlockCode);
        }
        else
        {
            _logger.LogWarning("Activation response did not include UnlockCode — deactivation will require manual fallback");
        }

        // 6c. Persist Edition so deactivation uses the value returned by the activation service
        //     rather than ObvaVo's own Edition.
        if (!string.IsNullOrEmpty(response.Edition))
        {
            // As with the unlock code, an absent edition writes nothing and leaves DeactivateAsync
            // to fall back to the credentials' edition.
            ActivationStateStore.SaveEdition(response.Edition);
        }
        else
        {
            _logger.LogWarning("Activation response did not include Edition — deactivation will fall back to ObvaVo COM Edition");
        }

        return response.BoostSessionToken;
    }

    /// <summary>
    /// Returns true only when the server confirms deactivation; every earlier failure returns false
    /// without touching local state, and only success clears it through Logout.
    /// </summary>
    public async Task<bool> DeactivateAsync()
    {
        // 1. Need the UnlockCode that was issued at activation
        var unlockCode = ActivationStateStore.GetUnlockCode();
        // Without the unlock code saved at activation, no request is sent.
        if (string.IsNullOrEmpty(unlockCode))
        {
            _logger.LogWarning("No unlock code stored — cannot deactivate via server");
            return false;
        }

        // 2. Need the same encrypted credentials + machine identity used at activation
        var credentials = _obvaVo.GetEncryptedActivationCredentials();
        if (credentials is null)
        {
            _logger.LogWarning("Unable to read ObvaVo credentials for deactivation");
            return false;
        }
    
        var computerId = ComputerIdGenerator.Generate();
        if (string.IsNullOrEmpty(computerId))
        {
            _logger.LogWarning("Unable to generate ComputerID for deactivation");
            return false;
        }
    
        // 3. Encrypt the unlock code
        var encryptedUnlock = CodeEncryptor.Encrypt(unlockCode);

        // Prefer the Edition stored at activation. Fall back to ObvaVo's COM Edition only if missing.
        var edition = ActivationStateStore.GetEdition() ?? credentials.Edition;

        try
        {
            // Date is today's local date in month/day/two-digit-year form.
            var request = new EncryptedDeactivationLicensesRequest
            {
                EncryptedCustomer = credentials.EncryptedCustomer,
                EncryptedPin = credentials.EncryptedPin,
                ComputerID = computerId,
                Version = credentials.Version,
                EncryptedUnlockCode = encryptedUnlock,
                Edition = edition,
                Date = DateTime.Now.ToString("MM/dd/yy"),
            };

            // A thrown exception and a failed response both return false and leave the token,
            // unlock code and edition stored.
            var response = await _activationsClient.DeactivateLicensesAsync(request);

            if (response.Success)
            {
                _logger.LogInformation("License deactivated successfully");
                // Clears the token, unlock code and edition, so the next authentication must go to
                // the server again.
                Logout();
                return true;
            }
            else
            {
                _logger.LogWarning("Server-side deactivation failed: {Message}", response.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deactivation request failed");
            return false;
        }
    }

    /// <summary>
    /// Restores the state a new instance starts with: no stored token, unlock code or edition, rank
    /// 0, boost enabled and no failure flags. It makes no server call.
    /// </summary>
    public void Logout()
    {
        _credentialStore.DeleteTokens(CredentialTarget);
        ActivationStateStore.DeleteUnlockCode();
        ActivationStateStore.DeleteEdition();
        SubscriptionRank = 0;
        IsBoostEnabled = true;
        RequiresUpgrade = false;
        LastActivationFailure = null;
    }

    /// <summary>
    /// Returns the stored token without checking its expiry.
    /// </summary>
    public string? GetCachedToken()
    {
        return _credentialStore.GetToken(CredentialTarget);
    }

    /// <summary>
    /// Lowercases the message and tests from most to least specific. "Maintenance period expired"
    /// becomes MaintenanceExpired before the generic expired test can claim it, while "Subscription
    /// expired" becomes SubscriptionExpired. Null, blank or unmatched messages give Unknown.
    /// </summary>
    internal static ActivationFailureReason MapMessageToFailureReason(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return ActivationFailureReason.Unknown;

        var m = message.ToLowerInvariant();

        if (m.Contains("maintenance") && m.Contains("expired"))
            return ActivationFailureReason.MaintenanceExpired;

        // "seats" and "available" anywhere in the message also count, e.g. "seats not available".
        if (m.Contains("no license") || m.Contains("no seats") || (m.Contains("seats") && m.Contains("available")))
            return ActivationFailureReason.NoLicensesAvailable;

        if (m.Contains("expired"))
            return ActivationFailureReason.SubscriptionExpired;

        return ActivationFailureReason.Unknown;
    }

    /// <summary>
    /// Applies the same threshold to the rank read from the token as a live server response gets.
    /// </summary>
    private void HydrateSubscriptionFromToken(string token)
    {
        SubscriptionRank = JwtEntitlementValidator.GetSubscriptionRank(token);
        IsBoostEnabled = SubscriptionRank >= BoostRankThreshold;
    }

    /// <summary>
    /// Checks if a JWT token is expired by decoding the payload and checking the exp claim.
    /// Adds a buffer so tokens expiring within 5 minutes are treated as expired.
    /// </summary>
    private static bool IsTokenExpired(string jwt)
    {
        try
        {
            // A JWT is header.payload.signature; only the payload segment is read, and the
            // signature is not verified.
            var parts = jwt.Split('.');
            if (parts.Length < 2)
                return true;

            // Decode payload (base64url to base64)
            var payload = parts[1]
                .Replace('-', '+')
                .Replace('_', '/');

            // Pad to make a valid base64 string
            switch (payload.Length % 4)
            {
                // Example: a 22-character payload has remainder 2 and gets "==". Remainder 1
                // cannot be valid base64, gets no padding, and makes FromBase64String throw, which
                // the catch turns into expired.
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var bytes = Convert.FromBase64String(payload);
            var json = Encoding.UTF8.GetString(bytes);

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("exp", out var expElement))
                return true; // No exp claim = treat as expired

            // A non-integer exp throws here and is likewise treated as expired.
            var expSeconds = expElement.GetInt64();
            // Example: with exp at 10,000 seconds, the 300-second buffer makes the token count as
            // expired from 9,700 seconds onward.
            var expiry = DateTimeOffset.FromUnixTimeSeconds(expSeconds);

            // Treat as expired if within the buffer window
            return DateTimeOffset.UtcNow >= expiry.AddSeconds(-ExpiryBufferSeconds);
        }
        catch
        {
            // Any malformed token is treated as expired, so it never counts as valid.
            return true;
        }
    }
}
