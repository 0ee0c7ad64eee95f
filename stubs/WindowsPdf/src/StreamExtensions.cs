// Stands in for System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead off Windows, where
// WinRT streams don't exist.
using Windows.Storage.Streams;

namespace System.IO;

public static class WindowsRuntimeStreamExtensions
{
    /// <summary>A .NET view of the stream that reads from its current position.</summary>
    public static Stream AsStreamForRead(this InMemoryRandomAccessStream stream) => stream.Stream;
}
