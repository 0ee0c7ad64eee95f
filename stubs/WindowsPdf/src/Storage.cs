// Stands in for Windows.Storage.StorageFile (GetFileFromPathAsync, Path) off Windows, so PdfRenderer
// can open a PDF by path.
namespace Windows.Storage;

/// <summary>A file on disk, named by its full path.</summary>
public sealed class StorageFile
{
    private StorageFile(string path) => Path = path;

    public string Path { get; }

    /// <summary>Like WinRT, a path with no file behind it fails here rather than at first read.</summary>
    public static Task<StorageFile> GetFileFromPathAsync(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"The system cannot find the file specified. ({path})", path);
        return Task.FromResult(new StorageFile(path));
    }
}
