using System.Text.Json.Serialization;

namespace FileService.SDK.Models;

/// <summary>
/// What the file service knows of a stored file. ScanStatus is "pending" until the virus scan has a
/// verdict, then "clean" or "infected".
/// </summary>
public class FileDetails
{
    public const string ScanPending = "pending";
    public const string ScanClean = "clean";

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("file_name")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("scan_status")]
    public string ScanStatus { get; set; } = ScanPending;
}
