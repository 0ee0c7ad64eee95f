using FileService.SDK.Models;

namespace FileService.SDK.Interfaces;

/// <summary>
/// Uploads files to the file service, looks them up by id and waits for the service's virus scan.
/// One instance may serve several uploads and lookups at once.
/// </summary>
public interface IFileServiceClient
{
    /// <summary>The token sent as a bearer credential with every later request.</summary>
    void SetBearerToken(string token);

    /// <summary>The file's details, or null when the service no longer has it.</summary>
    Task<FileDetails?> GetFileDetailsAsync(string fileId);

    /// <summary>Uploads the file and returns the id the service gave it (a GUID).</summary>
    Task<string> UploadFileAsync(string filePath);

    /// <summary>Waits until the scan of the file has a verdict; true when the file is clean.</summary>
    Task<bool> WaitForCleanAsync(string fileId);
}
