using Activations.SDK.Interfaces;
using Activations.SDK.Models;
using ObvaVo.API.Implementation;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Services;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Tests;

/// <summary>Tests that touch the machine-wide activation state run one at a time.</summary>
[CollectionDefinition("activation state", DisableParallelization = true)]
public class ActivationStateCollection;

/// <summary>Points the activation state store at a fresh folder for each test.</summary>
public abstract class ActivationStateTest : IDisposable
{
    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, so each test instance gets its own folder
    /// under aitools-tests.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "aitools-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The assignment is to a static member, so it takes effect for all code reading the store
    /// until the next test sets it.
    /// </summary>
    protected ActivationStateTest() => ActivationStateStore.Folder = _folder;

    public void Dispose()
    {
        // A test may never write any activation state, so the folder might not exist.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>The service over the host stand-in, licensed and activated unless told otherwise.</summary>
    protected static ObvaVoService Host(string edition = "Professional", string version = "11.0.3")
    {
        // The defaults, Professional 11.0.3, unlocked for Professional 11.0 and with activation
        // credentials set, pass the host checks; tests pass another edition or version to fail
        // them.
        var host = new ObvaVoHost.ObvaVoHostApplication { CurrentVersion = version, Edition = edition };
        host.Unlock("Professional", 11, 0);
        host.SetActivationCredentials("enc-customer", "enc-pin");
        return new ObvaVoService(new ObvaVoApplication(host));
    }
}

public sealed class MemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Public so tests can plant and inspect tokens directly. The refresh token is dropped on save,
    /// and GetRefreshToken always returns null.
    /// </summary>
    public Dictionary<string, string> Tokens { get; } = [];
    public string? GetToken(string targetName) => Tokens.GetValueOrDefault(targetName);
    public string? GetRefreshToken(string targetName) => null;
    public void SaveTokens(string targetName, string token, string refreshToken) => Tokens[targetName] = token;
    public void DeleteTokens(string targetName) => Tokens.Remove(targetName);
}

/// <summary>Refuses every licence request with the given message and counts the calls; it never grants.</summary>
public sealed class RefusingActivationsClient(string? message = null) : IActivationsClient
{
    /// <summary>
    /// Counts LicensesAsync calls; deactivation throws NotSupportedException, so any deactivation
    /// attempt surfaces as an exception.
    /// </summary>
    public int Calls { get; private set; }
    public Task<LicensesResponse> LicensesAsync(EncryptedLicensesRequest request, CancellationToken cancellationToken = default)
    {
        Calls++;
        return Task.FromResult(new LicensesResponse { Success = false, Message = message });
    }
    public Task<DeactivationResponse> DeactivateLicensesAsync(EncryptedDeactivationLicensesRequest request, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
    public void Dispose() { }
}

/// <summary>The window-bound services record what they were asked instead of drawing.</summary>
public sealed class RecordingUi : INotificationService, IUpdatingCanvasOverlay, IAutoBookmarkLinkingOverlay
{
    /// <summary>
    /// Events keeps call order. Download progress drops its fraction, and the counted Show overload
    /// records a fixed string without its numbers.
    /// </summary>
    public List<string> Events { get; } = [];
    public void ShowInfo(string message) => Events.Add("info: " + message);
    public void ShowSuccess(string message) => Events.Add("success: " + message);
    public void ShowError(string message) => Events.Add("error: " + message);
    public void ShowDownloadProgress(string message, double fraction) => Events.Add("progress: " + message);
    public void Dismiss() => Events.Add("dismiss");
    public void Show(string message) => Events.Add("overlay: " + message);
    public void Show(int bookmarkCount, int linkCount, int pageCount, bool showDurationWarning) => Events.Add("linking overlay");
    public void MarkComplete() => Events.Add("linking complete");
    public void Hide() => Events.Add("overlay hidden");
}
