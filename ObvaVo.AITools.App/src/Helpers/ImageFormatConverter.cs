using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Converts non-JPEG images to JPEG so they can be loaded as ObvaVo
/// page backdrops. PNG/BMP/TIFF/GIF sources are transcoded into a temp
/// .jpg, and .pdf sources are rasterized via
/// <see cref="PdfImageExtractor.LoadPageImage"/>.
/// </summary>
internal static class ImageFormatConverter
{
    private static readonly HashSet<string> JpegExtensions = new(
        new[] { ".jpg", ".jpeg" }, StringComparer.OrdinalIgnoreCase);

    // Pixel formats passed to the JPEG encoder as they are; any other
    // format is converted to Bgr32 first.
    private static readonly HashSet<PixelFormat> JpegCompatibleFormats = new()
    {
        PixelFormats.Bgr24,
        PixelFormats.Bgr32,
        PixelFormats.Bgra32,
        PixelFormats.Rgb24,
        PixelFormats.Pbgra32
    };

    /// <summary>
    /// Returns <paramref name="imagePath"/> unchanged when it already has a
    /// JPEG extension (.jpg/.jpeg), so it doesn't depend on whether the
    /// source bytes happen to be JPEG. Otherwise — PDF, PNG, BMP, TIFF,
    /// GIF — it is decoded and re-encoded as JPEG into a freshly generated
    /// temp file, and the temp file's path is returned.
    /// </summary>
    /// <param name="imagePath">Source image path. Must not be null, empty,
    /// or nonexistent.</param>
    /// <param name="pageIndex">PDF only — zero-based page index; ignored for
    /// non-PDF sources.</param>
    /// <param name="targetWidth">PDF only — forwarded to
    /// <see cref="PdfImageExtractor.LoadPageImage"/> when rasterizing.
    /// Ignored for non-PDF sources.</param>
    /// <param name="targetHeight">PDF only — forwarded to
    /// <see cref="PdfImageExtractor.LoadPageImage"/> when rasterizing.
    /// Ignored for non-PDF sources.</param>
    /// <param name="pageRotation">PDF only — rotation forwarded to
    /// <see cref="PdfImageExtractor.LoadPageImage"/> when rasterizing.
    /// Ignored for non-PDF sources.</param>
    /// <exception cref="ArgumentException">
    /// <paramref name="imagePath"/> is null or empty.
    /// </exception>
    /// <exception cref="FileNotFoundException">
    /// <paramref name="imagePath"/> does not exist on the filesystem.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// The source image has no decodable frames.
    /// </exception>
    public static string EnsureJpeg(string imagePath, int pageIndex = 0, int targetWidth = 0, int targetHeight = 0, int pageRotation = 0)
    {
        if (string.IsNullOrEmpty(imagePath))
            throw new ArgumentException("Image path must not be null or empty.", nameof(imagePath));
        if (!File.Exists(imagePath))
            throw new FileNotFoundException("Image file not found.", imagePath);

        string extension = Path.GetExtension(imagePath);
        if (JpegExtensions.Contains(extension))
            return imagePath;

        if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            BitmapSource pageImage = PdfImageExtractor.LoadPageImage(imagePath, pageIndex, targetWidth, targetHeight, pageRotation);
            return SaveAsJpeg(pageImage);
        }

        using (FileStream stream = File.OpenRead(imagePath))
        {
            BitmapDecoder decoder = BitmapDecoder.Create(
                stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            if (decoder.Frames.Count == 0)
                throw new InvalidOperationException($"Image contains no frames: {imagePath}");

            return SaveAsJpeg(decoder.Frames[0]);
        }
    }

    /// <summary>
    /// Ensures the source pixel format is one JPEG can encode, converting
    /// (to Bgr32) if not, then writes
    /// <paramref name="source"/> into a new uniquely named temp .jpg file
    /// and returns its path. The caller owns cleanup of this temp file.
    /// </summary>
    private static string SaveAsJpeg(BitmapSource source)
    {
        if (!JpegCompatibleFormats.Contains(source.Format))
            source = new FormatConvertedBitmap(source, PixelFormats.Bgr32, null, 0);

        string tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.jpg");

        JpegBitmapEncoder encoder = new() { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(source));

        using (FileStream output = File.Create(tempPath))
        {
            encoder.Save(output);
        }

        return tempPath;
    }
}
