// Stands in for Windows.Data.Pdf (PdfDocument, PdfPage, PdfPageRenderOptions) off Windows, handing
// page count, page size and rendering to PDFtoImage (PDFium).
using PDFtoImage;
using SkiaSharp;
using Windows.Storage;
using Windows.Storage.Streams;
using Size = Windows.Foundation.Size;

namespace Windows.Data.Pdf;

/// <summary>A loaded PDF; the file's bytes are kept so each page can be measured and rendered.</summary>
public sealed class PdfDocument
{
    private readonly byte[] _data;

    private PdfDocument(byte[] data)
    {
        _data = data;
        PageCount = (uint)Conversion.GetPageCount(data);
    }

    public uint PageCount { get; }

    public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file) =>
        new(await File.ReadAllBytesAsync(file.Path));

    public PdfPage GetPage(uint pageIndex)
    {
        if (pageIndex >= PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        return new PdfPage(_data, (int)pageIndex);
    }
}

/// <summary>One page of a <see cref="PdfDocument"/>.</summary>
public sealed class PdfPage : IDisposable
{
    private readonly byte[] _data;
    private readonly int _index;

    internal PdfPage(byte[] data, int index)
    {
        _data = data;
        _index = index;
        // PDFium measures in points (1/72 inch); WinRT gives the page size in 1/96-inch units.
        var points = Conversion.GetPageSize(data, index);
        Size = new Size(points.Width * 96.0 / 72.0, points.Height * 96.0 / 72.0);
    }

    public Size Size { get; }

    /// <summary>
    /// Renders the page stretched to the destination size and writes it to the stream as PNG,
    /// leaving the stream positioned at its end as WinRT does.
    /// </summary>
    public Task RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options)
    {
        var renderOptions = new RenderOptions(
            Width: (int)options.DestinationWidth,
            Height: (int)options.DestinationHeight,
            WithAspectRatio: false);
        using var bitmap = Conversion.ToImage(_data, _index, options: renderOptions);
        bitmap.Encode(outputStream.Stream, SKEncodedImageFormat.Png, 100);
        return Task.CompletedTask;
    }

    public void Dispose() { }
}

/// <summary>The pixel size the page is rendered at.</summary>
public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }

    public uint DestinationHeight { get; set; }
}
