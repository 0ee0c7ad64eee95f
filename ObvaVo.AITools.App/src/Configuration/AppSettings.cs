using System.IO;
using System.Text.Json;

namespace ObvaVo.AITools.App.Configuration;

/// <summary>
/// Where the outside services are, read once from appsettings.json next to the exe. A deployment
/// sets its own addresses; a missing file or key keeps the default (the stand-in server on this machine).
/// </summary>
public sealed class AppSettings
{
    private const string DefaultBaseUrl = "http://127.0.0.1:5080/";

    public string ActivationsBaseUrl { get; init; } = DefaultBaseUrl;
    public string BelveRiaApiBaseUrl { get; init; } = DefaultBaseUrl;
    public string FileServiceBaseUrl { get; init; } = DefaultBaseUrl;

    /// <summary>The collector's address; <see cref="PendoConfig.TrackEventPath"/> is appended.</summary>
    public string AnalyticsBaseUrl { get; init; } = DefaultBaseUrl;

    public string UpdateFeedUrl { get; init; } = DefaultBaseUrl + "updates/appcast.xml";

    /// <summary>The licence server's RSA public key (PEM) for encrypting the unlock code; empty: none ships.</summary>
    public string LicenseServerPublicKey { get; init; } = string.Empty;

    public static AppSettings Load(string path)
    {
        if (!File.Exists(path)) return new AppSettings();
        return JsonSerializer.Deserialize<AppSettings>(
                   File.ReadAllText(path),
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })
               ?? new AppSettings();
    }
}
