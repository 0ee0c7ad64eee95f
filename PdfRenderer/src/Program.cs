/*
 * Renders one page of a PDF to a JPEG file with the Windows PDF and imaging APIs. Main reads six
 * positional arguments and loads the document. It renders the chosen page into an in-memory image
 * stream, decodes that stream with an optional rotation, and re-encodes it as JPEG in memory. Only
 * then does it copy the bytes to the output path. It returns 0 on success and 1 on a short
 * argument list or any caught exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length < 6)
        {
            Console.Error.WriteLine("Usage: PdfRenderer <pdfPath> <pageIndex> <width> <height> <rotation> <outputJpegPath>");
            return 1;
        }

        string pdfPath = args[0];
        // These parses run outside the try block, so a non-numeric argument throws instead of
        // printing a message and returning 1.
        int pageIndex = int.Parse(args[1]);
        int targetWidth = int.Parse(args[2]);
        int targetHeight = int.Parse(args[3]);
        int rotation = int.Parse(args[4]);
        string outputPath = args[5];

        try
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(pdfPath));
            PdfDocument document = await PdfDocument.LoadFromFileAsync(file);

            if (document.PageCount == 0)
                throw new InvalidOperationException("PDF has no pages.");
            if (pageIndex < 0 || pageIndex >= (int)document.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndex), $"Page index {pageIndex} is out of range for a {document.PageCount}-page PDF.");

            using PdfPage page = document.GetPage((uint)pageIndex);

            using var memStream = new InMemoryRandomAccessStream();
            // A width or height of zero or less falls back to the page size scaled by 300/96, each
            // dimension on its own; a page 816 wide gives Math.Round(816 * 300 / 96) = 2550.
            var renderOptions = new PdfPageRenderOptions
            {
                DestinationWidth = targetWidth <= 0 ? (uint)Math.Round(page.Size.Width * 300.0 / 96.0) : (uint)targetWidth,
                DestinationHeight = targetHeight <= 0 ? (uint)Math.Round(page.Size.Height * 300.0 / 96.0) : (uint)targetHeight
            };
            await page.RenderToStreamAsync(memStream, renderOptions);

            // Rewinds so the decoder reads the rendered image from its start, not from where
            // writing ended.
            memStream.Seek(0);

            // Each requested angle maps to the opposite clockwise turn, so 90 becomes 270
            // clockwise; any value other than 90, 180 or 270 means no rotation.
            BitmapRotation bitmapRotation = rotation switch
            {
                90 => BitmapRotation.Clockwise270Degrees,
                180 => BitmapRotation.Clockwise180Degrees,
                270 => BitmapRotation.Clockwise90Degrees,
                _ => BitmapRotation.None
            };

            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(memStream);
            var transform = new BitmapTransform { Rotation = bitmapRotation };
            using SoftwareBitmap softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                transform,
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);

            // Encoding into memory first means the output file is created only once the JPEG is
            // complete.
            using var outMemStream = new InMemoryRandomAccessStream();
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outMemStream);
            encoder.SetSoftwareBitmap(softwareBitmap);

            await encoder.FlushAsync();
            outMemStream.Seek(0);

            using FileStream fileStream = File.Create(outputPath);
            await outMemStream.AsStreamForRead().CopyToAsync(fileStream);

            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            // A failed delete is ignored so the exit code stays 1.
            try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
            return 1;
        }
    }
}
