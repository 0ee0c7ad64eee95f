/*
 * Runs the built PdfRenderer executable as a child process and checks its exit code, stderr and
 * output file. Each test writes a minimal one-page PDF into a per-instance temp folder. It then
 * passes six positional arguments: PDF path, page index, width, height, rotation and output path.
 * JpegSize reads the image size from the JPEG frame header instead of decoding pixels.
 */
using System.Diagnostics;
using System.Text;

namespace PdfRenderer.Tests;

/// <summary>Runs the built PdfRenderer the way the app does: a process with positional arguments.</summary>
public class PdfRendererProgramTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pdfrenderer-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A size of 0 by 0 means the page's own size at 300 DPI (8.5 in × 300 = 2550, 11 in × 300 =
    /// 3300). Rotation 90 swaps the requested width and height in the output.
    /// </summary>
    [Theory]
    [InlineData(300, 200, 0, 300, 200)]
    [InlineData(0, 0, 0, 2550, 3300)] // a 612 x 792 pt page is 816 x 1056 units of 1/96 inch, at 300 DPI
    [InlineData(300, 200, 90, 200, 300)]
    public void Renders_JpegOfExpectedSize(int width, int height, int rotation, int expectedWidth, int expectedHeight)
    {
        var output = Path.Combine(_dir, "page.jpg");
        var (exit, error) = Run(WritePdf(), "0", $"{width}", $"{height}", $"{rotation}", output);
        Assert.True(exit == 0, error);
        Assert.Equal((expectedWidth, expectedHeight), JpegSize(File.ReadAllBytes(output)));
    }

    [Fact]
    public void PageOutOfRange_ExitsOneAndRemovesEarlierOutput()
    {
        var output = Path.Combine(_dir, "page.jpg");
        // The stale file proves that a failed run deletes output left by an earlier run.
        File.WriteAllText(output, "from an earlier run");
        // The document has one page, so index 1 is past the end.
        var (exit, error) = Run(WritePdf(), "1", "0", "0", "0", output);
        Assert.Equal(1, exit);
        Assert.Contains("out of range", error);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void FewerThanSixArguments_ExitsOneWithUsage()
    {
        // Only five arguments are given: the output path is missing.
        var (exit, error) = Run(WritePdf(), "0", "0", "0", "0");
        Assert.Equal(1, exit);
        Assert.StartsWith("Usage: PdfRenderer <pdfPath>", error);
    }

    private static (int Exit, string Error) Run(params string[] args)
    {
        // Only stderr is captured; stdout goes to the test host's console.
        var start = new ProcessStartInfo(RendererPath()) { RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // Starting the stderr read before waiting keeps the child from blocking on a full pipe.
        var error = process.StandardError.ReadToEndAsync();
        // On timeout, the whole process tree is killed before the test fails.
        if (!process.WaitForExit(60_000))
        {
            process.Kill(entireProcessTree: true);
            Assert.Fail("PdfRenderer did not exit within 60 s.");
        }
        return (process.ExitCode, error.Result);
    }

    /// <summary>The program built by the project reference, in the tests' own configuration.</summary>
    private static string RendererPath()
    {
        // Trimming the trailing separator makes Parent the configuration folder: bin/Debug/net10.0
        // gives "Debug". The loop then walks upward until a directory containing a PdfRenderer
        // folder is found.
        var output = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var configuration = output.Parent!.Name;
        var root = output;
        while (!Directory.Exists(Path.Combine(root.FullName, "PdfRenderer"))) root = root.Parent!;
        return Path.Combine(root.FullName, "PdfRenderer", "bin", configuration, "net10.0", OperatingSystem.IsWindows() ? "PdfRenderer.exe" : "PdfRenderer");
    }

    /// <summary>A one-page US Letter PDF with a filled square, written object by object with its xref table.</summary>
    private string WritePdf()
    {
        // Sets an RGB fill colour, draws a 144-point square with its corner at (72, 72), and fills
        // it.
        const string content = "0 0 1 rg 72 72 144 144 re f";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Offsets are taken before each object is appended. The file is written as ASCII, so
            // string length equals byte offset.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head with generation 65535; each object then gets a 20-byte
        // line with a 10-digit offset.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // Size counts entry 0 plus the four objects, and startxref points at the xref keyword.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(_dir, "doc.pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    /// <summary>Width and height from the JPEG's start-of-frame segment.</summary>
    private static (int Width, int Height) JpegSize(byte[] jpeg)
    {
        // A JPEG starts with the FF D8 start-of-image marker.
        Assert.True(jpeg[0] == 0xFF && jpeg[1] == 0xD8, "not a JPEG");
        // Each segment is FF, a marker byte, then a big-endian length that includes the two length
        // bytes, so the next marker is at i + 2 + length. In SOF0–SOF2, the byte at i+4 is
        // precision, i+5..6 is height and i+7..8 is width.
        for (var i = 2; i + 8 < jpeg.Length; i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]))
        {
            if (jpeg[i + 1] is >= 0xC0 and <= 0xC2)
                return (jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6]);
        }
        throw new InvalidDataException("JPEG without a start-of-frame segment");
    }
}
