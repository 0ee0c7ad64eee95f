using System.IO;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf.IO;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Extracts images from PDF pages using PdfSharp for metadata/dimensions
/// and WinRT Windows.Data.Pdf for full-page rendering at 300 DPI.
/// </summary>
internal static class PdfImageExtractor {

    internal const int MaxRenderDimension = 2048;

    /// <summary>
    /// Renders a PDF page to a WPF BitmapSource using WinRT Windows.Data.Pdf.
    /// Call from the main thread (WPF). This captures everything — vector drawings,
    /// text, and embedded raster images — the same way the PDF viewer does.
    /// </summary>
    /// <param name="pageRotation">Clockwise degrees to apply (ObvaVo page rotation); 0 = no rotation.</param>
    public static BitmapSource LoadPageImage(string pdfPath, int pageIndex = 0, int targetWidth = 0, int targetHeight = 0, int pageRotation = 0) {
        // Blocks on the WinRT async calls; WinRT needs an absolute path, hence GetFullPath.
        var storageFile = Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath)).GetAwaiter().GetResult();
        var pdfDoc = Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(storageFile).GetAwaiter().GetResult();

        if (pdfDoc.PageCount == 0)
            throw new InvalidOperationException("PDF has no pages.");

        // The empty-document check comes first so an empty PDF gets its own error rather than a
        // range error.
        if (pageIndex < 0 || pageIndex >= (int)pdfDoc.PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex),
                $"Page index {pageIndex} is out of range. PDF has {pdfDoc.PageCount} page(s).");

        BitmapSource renderedBitmap;
        using (var pdfPage = pdfDoc.GetPage((uint)pageIndex)) {
            using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream()) {
                // 300 DPI against the 96-DPI page media size. WinRT rendering (backed by
                // WinWebPCore) only guarantees destination sizes up to ~10800 px on the longest
                // edge; anything larger is rejected, so the renderer returns no pixels and
                // BitmapDecoder.Create throws "Bitmap Source cannot be null".
                var (defaultWidth, defaultHeight) = PageImageConverter.CapRenderDimensions(
                    (int)Math.Round(pdfPage.Size.Width * 300 / 96.0), (int)Math.Round(pdfPage.Size.Height * 300 / 96.0));
                var renderOptions = new Windows.Data.Pdf.PdfPageRenderOptions {
                    DestinationWidth = targetWidth > 0 ? (uint)targetWidth : (uint)defaultWidth,
                    DestinationHeight = targetHeight > 0 ? (uint)targetHeight : (uint)defaultHeight,
                };
                // Without an explicit target the page renders at 300 DPI from its 96-DPI size,
                // capped to that limit: 816×1056 becomes 2550×3300.
                pdfPage.RenderToStreamAsync(stream, renderOptions).GetAwaiter().GetResult();

                // Rewinds to the start; the render leaves the position at the end of the written
                // data.
                stream.Seek(0);
                var decoder = BitmapDecoder.Create(stream.AsStreamForRead(),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                renderedBitmap = decoder.Frames[0];
                // Frozen so the bitmap can be used from other threads and cannot change.
                renderedBitmap.Freeze();
            }
        }

        pdfDoc = null;
        // Forces release of the WinRT document so its hold on the file ends before returning.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Apply ObvaVo page rotation (clockwise) so raster matches on-screen viewer orientation.
        if (pageRotation is 90 or 180 or 270) {
            // For example, 90 gives 270; any other rotation value leaves the bitmap unrotated.
            int ccw = (360 - pageRotation) % 360; // CCW amount to undo clockwise pageRotation
            var rotated = new TransformedBitmap(renderedBitmap,
                new System.Windows.Media.RotateTransform(ccw));
            rotated.Freeze();
            return rotated;
        }

        return renderedBitmap;
    }

    /// <summary>
    /// Gets page pixel dimensions at 300 DPI from the WinRT page size. When WinRT cannot
    /// load the file, falls back to the PdfSharp page size, where 90°/270° swap W/H.
    /// </summary>
    public static (int width, int height) GetImageDimensions(string pdfPath, int pageIndex = 0) {
        try {
            var storageFile = Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath)).GetAwaiter().GetResult();
            var pdfDoc = Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(storageFile).GetAwaiter().GetResult();

            // An empty document or out-of-range index returns 0×0, which callers read as no
            // dimensions.
            if (pdfDoc.PageCount == 0 || pageIndex < 0 || pageIndex >= (int)pdfDoc.PageCount)
                return (0, 0);

            int width, height;
            using (var pdfPage = pdfDoc.GetPage((uint)pageIndex)) {
                // Match GetPdfPagePointDimensions: use PdfPage.Size (respects media-box Rotate).
                // PdfPage.Rotation is display-only and doesn't affect Size, so do not swap here.
                width = (int)Math.Round(pdfPage.Size.Width * 300 / 96.0);
                height = (int)Math.Round(pdfPage.Size.Height * 300 / 96.0);
            }

            pdfDoc = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();

            return (width, height);
        }
        catch {
            // Any WinRT failure switches to PdfSharp; exceptions from that fallback are not caught
            // here.
            return GetImageDimensionsFallback(pdfPath, pageIndex);
        }
    }

    public static int GetPageCount(string pdfPath) {
        try {
            // Import mode opens the file read-only; any failure yields zero pages.
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            return doc.PageCount;
        }
        catch {
            return 0;
        }
    }

    /// <summary>
    /// PDF page size in points (1/72 inch), respecting /Rotate (90/270 swaps W and H).
    /// This matches WinRT PdfPage.Size and ObvaVo's 300/72 pixel-conversion factor.
    /// </summary>
    public static (double widthPts, double heightPts) GetPdfPagePointDimensions(string pdfPath, int pageIndex = 0) {
        try {
            using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            // A bad index or unreadable file yields 0×0 instead of throwing.
            if (doc.PageCount == 0 || pageIndex < 0 || pageIndex >= doc.PageCount)
                return (0, 0);

            var page = doc.Pages[pageIndex];
            int rotate = page.Rotate;
            // Only exact 90 and 270 swap; other values such as -90 or 450 keep the unrotated
            // order.
            bool rotated = rotate is 90 or 270;

            return rotated
                ? (page.Height.Point, page.Width.Point)
                : (page.Width.Point, page.Height.Point);
        }
        catch {
            return (0, 0);
        }
    }

    private static (int width, int height) GetImageDimensionsFallback(string pdfPath, int pageIndex = 0) {
        using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        if (doc.PageCount == 0 || pageIndex < 0 || pageIndex >= doc.PageCount)
            return (0, 0);

        var page = doc.Pages[pageIndex];
        int rotate = page.Rotate;
        bool rotated = rotate is 90 or 270;

        // Points are 1/72 inch, so 300/72 gives 300-DPI pixels: 612 pt becomes 2550 px.
        double scale = 300.0 / 72.0;
        return rotated
            ? ((int)Math.Round(page.Height.Point * scale), (int)Math.Round(page.Width.Point * scale))
            : ((int)Math.Round(page.Width.Point * scale), (int)Math.Round(page.Height.Point * scale));
    }

    /// <summary>
    /// Same scaling as CapRenderDimensions, but with the 2048 limit used for embedded-raster
    /// output.
    /// </summary>
    internal static (int width, int height) CapDimensions(int width, int height) {
        int longest = Math.Max(width, height);
        if (longest <= MaxRenderDimension)
            return (width, height);
        double scale = MaxRenderDimension / (double)longest;
        return ((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }
}
