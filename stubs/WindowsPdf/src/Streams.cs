// Stands in for Windows.Storage.Streams.InMemoryRandomAccessStream (Seek) off Windows: an
// in-memory stream that PdfPage renders into and BitmapDecoder/BitmapEncoder read and write
// (AsStreamForRead is in StreamExtensions.cs).
namespace Windows.Storage.Streams;

/// <summary>An in-memory stream with a read/write position, as WinRT's is.</summary>
public sealed class InMemoryRandomAccessStream : IDisposable
{
    internal MemoryStream Stream { get; } = new();

    public void Seek(ulong position) => Stream.Position = (long)position;

    public void Dispose() => Stream.Dispose();
}
