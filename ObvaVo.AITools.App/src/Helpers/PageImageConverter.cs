using System.Diagnostics;
using System.Globalization;
using System.IO;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Converts ObvaVo page images for FileService SDK optimization.
/// PDFs are extracted to JPEG; other formats are converted to PNG when needed.
/// </summary>
internal static class PageImageConverter {

    /// <summary>
    /// The stored fileId is trusted by CheckCache only when the stamp stored beside it matches the
    /// current file.
    /// </summary>
    private const string FileIdProperty = "fileId";

    // Bump the version prefix to invalidate every cached fileId after a converter
    // change; otherwise stale cached optimized JPEGs would be reused past the fix.
    private const string FileIdStampProperty = "fileIdStamp";
    /// <summary>
    /// Part of every stamp, so changing it makes every stored stamp differ and every cached fileId
    /// miss once.
    /// </summary>
    private const string StampVersion = "v2";

    /// <summary>
    /// PdfRenderer is 32-bit and WinRT PDF rendering goes through WinWebPCore, whose
    /// (undocumented ~10800 px) limit rejects oversized destination pixels while ReadyStream
    /// is still null, so the page renders grey/blank. 10800 is the longest edge the renderer is
    /// guaranteed to accept; huge sheets are capped to it (the placement falls back to the
    /// aspect-preserving ObvaVo-resolution clamp, which is unchanged).
    /// </summary>
    internal const int MaxPdfRendererDimension = 10800;

    /// <summary>
    /// Checks whether a cached fileId exists for this page by comparing stored file metadata
    /// against the current file. Also extracts actual image dimensions from the source.
    /// </summary>
    public static (string? fileId, (int width, int height)? dims) CheckCache(
        string pageGuid, string imagePath, int pageIndex, IObvaVoService obvaVo) {

        // Dimensions are resolved before the cache lookup, so callers get them even on a cache
        // miss.
        var dims = ResolvePageDims(pageGuid, imagePath, pageIndex, obvaVo);

        var cachedId = obvaVo.GetItemProperty(pageGuid, FileIdProperty);
        if (string.IsNullOrEmpty(cachedId))
            return (null, dims);

        var storedStamp = obvaVo.GetItemProperty(pageGuid, FileIdStampProperty);
        var currentStamp = BuildStamp(imagePath);

        // A null current stamp (file gone or unreadable) always misses, even when the stored stamp
        // is also absent.
        return (currentStamp != null && storedStamp == currentStamp ? cachedId : null, dims);
    }

    /// <summary>
    /// Stamp identifying the exact source file content. Two genuinely different source files
    /// would have to share last-write time AND size to collide — vanishingly unlikely, and a
    /// colliding replacement re-sends one idempotent optimization.
    /// </summary>
    private static string? BuildStamp(string imagePath) {
        try {
            var fi = new FileInfo(imagePath);
            // A missing file yields null rather than a stamp, so PersistFileId stores no stamp and
            // CheckCache never reuses the id.
            return fi.Exists ? $"{StampVersion}:{fi.LastWriteTimeUtc.Ticks}:{fi.Length}" : null;
        }
        catch {
            // Any IO or path error is treated like a missing file: no stamp and no cache hit.
            return null;
        }
    }

    /// <summary>
    /// Resolves native page dimensions for the size optimizer. PDFs use WinRT PDF render size
    /// (same raster as Image Preview); ObvaVo metadata can be wildly wrong (e.g. 100403×7769).
    /// </summary>
    private static (int width, int height)? ResolvePageDims(
        string pageGuid, string imagePath, int pageIndex, IObvaVoService obvaVo) {

        if (IsPdf(imagePath)) {
            // Zero dimensions mean the PDF could not be read or the index is out of range; only
            // then is ObvaVo metadata used.
            var pdfDims = PdfImageExtractor.GetImageDimensions(imagePath, pageIndex);
            if (pdfDims.width > 0 && pdfDims.height > 0)
                return pdfDims;

            var fallback = obvaVo.GetPageDimensions(pageGuid);
            // Both components must be present and positive, otherwise no dimensions are returned
            // rather than a partial size.
            return fallback is ({ } w, { } h) && w > 0 && h > 0 ? fallback : null;
        }

        var obvaVoDims = obvaVo.GetPageDimensions(pageGuid);
        return obvaVoDims is ({ } pw, { } ph) && pw > 0 && ph > 0 ? obvaVoDims : null;
    }

    /// <summary>
    /// Returns a path to a JPEG version of the image.
    ///
    /// PDFs are rendered at the page's native size (the 300 DPI conversion of the
    /// page dimensions) so the optimized image lines up 1:1 with what ObvaVo
    /// draws onto the page. Rendering at the source's own pixel density would be
    /// wrong whenever the embedded raster isn't 300 DPI.
    ///
    /// PDF rasterization goes through PdfRenderer.exe because WinRT's
    /// Windows.Data.Pdf.PdfDocument covers only ISO 32000 and aborts the whole
    /// process natively on valid non-conforming PDFs ("Filespec is broken", jbig2
    /// failures seen in ObvaVo's own probes) — an in-process SEH handler cannot
    /// survive that. The child is 32-bit (ObvaVo is an x86 process and the
    /// renderer links WinRT via Microsoft.Windows.SDK.Net.Ref) with no UI, so it
    /// can render offscreen. When the renderer is absent or fails, the converter
    /// falls back to the page's embedded raster (the WinRT-aborting path is no
    /// longer reachable from PdfImageExtractor).
    /// </summary>
    public static string GetJpegPath(string imagePath, int pageIndex,
        (int width, int height)? dims, int pageRotation = 0) {

        // Non-PDF sources and PDFs without dimensions take the converter's own sizing, signalled
        // by passing 0×0.
        if (!IsPdf(imagePath) || !dims.HasValue)
            return ImageFormatConverter.EnsureJpeg(imagePath, pageIndex, 0, 0, pageRotation);

        // For example, 14400×9600 becomes 10800×7200; sizes whose longest edge is at most 10800
        // pass through unchanged.
        var (renderWidth, renderHeight) = CapRenderDimensions(dims.Value.width, dims.Value.height);

        var rendererPath = PdfRendererPath;
        if (File.Exists(rendererPath)) {
            // A fresh GUID name per call keeps concurrent renders from writing the same temp file.
            var outputPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.jpg");
            var startInfo = new ProcessStartInfo(rendererPath) {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList handles quoting for paths containing spaces.
            foreach (var arg in BuildRendererArguments(imagePath, pageIndex, renderWidth,
                         renderHeight, pageRotation, outputPath))
                startInfo.ArgumentList.Add(arg);

            try {
                using var proc = Process.Start(startInfo);
                // Waits at most two minutes; a hung renderer is killed and the page falls back to
                // the embedded raster.
                var exited = proc!.WaitForExit(120000);
                if (!exited)
                    proc.Kill();
                // Only a clean exit that produced the file counts; a killed or failing run falls
                // through to cleanup.
                if (exited && proc.ExitCode == 0 && File.Exists(outputPath))
                    return outputPath;
            }
            catch {
                // Renderer failed to launch/run — fall back to the embedded raster below.
            }
            // Removes any partial output left by a failed or killed run; errors are ignored
            // because the file may not exist.
            try { File.Delete(outputPath); } catch { }
        }

        // The fallback uses the smaller 2048 cap, not the renderer cap, so 14400×9600 becomes
        // 2048×1365.
        var (jpegWidth, jpegHeight) = PdfImageExtractor.CapDimensions(dims.Value.width, dims.Value.height);
        return ImageFormatConverter.EnsureJpeg(imagePath, pageIndex, jpegWidth, jpegHeight, pageRotation);
    }

    /// <summary>32-bit PDF renderer process (AnyCpu can't load WinRT on x64 Windows).</summary>
    internal static string PdfRendererPath =>
        Path.Combine(AppContext.BaseDirectory, "PdfRenderer.exe");

    /// <summary>Whether the external renderer is available next to the app.</summary>
    internal static bool IsPdfRendererAvailable() => File.Exists(PdfRendererPath);

    /// <summary>
    /// Aspect-preserving cap that keeps at least one axis within WinWebPCore's
    /// guaranteed destination limit; never upscales (the 300 DPI target is itself
    /// the guaranteed cap). Width and height must be independently rounded from
    /// the original ratio so Math.Max/Min keep the longest edge on the cap.
    /// </summary>
    internal static (int width, int height) CapRenderDimensions(int width, int height) {
        int longest = Math.Max(width, height);
        if (longest <= MaxPdfRendererDimension)
            return (width, height);
        // Scaling by the longest edge keeps the aspect ratio; 12000×6000 gives scale 0.9 and
        // 10800×5400.
        double scale = MaxPdfRendererDimension / (double)longest;
        return ((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }

    /// <summary>
    /// Positional arguments for PdfRenderer.exe. Numbers are formatted with the invariant
    /// culture so the renderer's parsing does not depend on the current locale.
    /// </summary>
    internal static string[] BuildRendererArguments(string pdfPath, int pageIndex, int width,
        int height, int pageRotation, string outputPath) =>
        new[] {
            pdfPath,
            pageIndex.ToString(CultureInfo.InvariantCulture),
            width.ToString(CultureInfo.InvariantCulture),
            height.ToString(CultureInfo.InvariantCulture),
            pageRotation.ToString(CultureInfo.InvariantCulture),
            outputPath,
        };

    /// <summary>
    /// Persists the optimization fileId together with the source stamp, so CheckCache can
    /// tell whether the image it is about to reuse is actually this file's current content.
    /// </summary>
    public static void PersistFileId(
        string pageGuid, string fileId, string imagePath, IObvaVoService obvaVo) {
        // The stamp is written in the same call as the fileId so the two are stored together.
        var properties = new Dictionary<string, string> { [FileIdProperty] = fileId };
        var stamp = BuildStamp(imagePath);
        // Without a stamp only the fileId is written, which CheckCache will then treat as stale.
        if (stamp != null)
            properties[FileIdStampProperty] = stamp;
        obvaVo.SetItemProperties(pageGuid, properties);
    }

    /// <summary>
    /// Resolves trustworthy page dimensions for placement sizing. PDF uses the page's point size;
    /// other files use ObvaVo metadata. Returns null when no usable size is available (caller
    /// falls back to the image's pixel size at the SDK's DPI).
    /// </summary>
    internal static (int width, int height)? GetPlacementDims(
        string pageGuid, string imagePath, int pageIndex, IObvaVoService obvaVo, Action<string>? diagnosticLog = null) {

        if (IsPdf(imagePath)) {
            var (widthPts, heightPts) = PdfImageExtractor.GetPdfPagePointDimensions(imagePath, pageIndex);
            // Rounded point values, not pixels: a Letter page gives 612×792.
            int width = (int)Math.Round(widthPts);
            int height = (int)Math.Round(heightPts);

            if (diagnosticLog != null) {
                // These extra lookups run only when a log is supplied, since they reopen the PDF.
                var pixels = PdfImageExtractor.GetImageDimensions(imagePath, pageIndex);
                var psDims = obvaVo.GetPageDimensions(pageGuid);
                diagnosticLog($"GetPlacementDims PDF pageGuid={pageGuid} file={Path.GetFileName(imagePath)} idx={pageIndex} | " +
                    $"PdfPts={width}x{height} | WinRT={pixels.width}x{pixels.height} | ObvaVo={psDims?.Width}x{psDims?.Height}");
            }

            // A failed point lookup returns 0×0, which maps to null here.
            return width > 0 && height > 0 ? (width, height) : null;
        }

        var dims = obvaVo.GetPageDimensions(pageGuid);
        diagnosticLog?.Invoke($"GetPlacementDims raster pageGuid={pageGuid} file={Path.GetFileName(imagePath)} | ObvaVo={dims?.Width}x{dims?.Height}");
        return dims is ({ } w, { } h) && w > 0 && h > 0 ? dims : null;
    }

    /// <summary>
    /// Detection is by extension only, case-insensitive; content is never inspected.
    /// </summary>
    private static bool IsPdf(string imagePath) =>
        Path.GetExtension(imagePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
}
