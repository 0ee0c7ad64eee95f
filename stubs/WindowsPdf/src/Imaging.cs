// Stands in for Windows.Graphics.Imaging (BitmapDecoder, BitmapEncoder, BitmapTransform,
// SoftwareBitmap and the enums PdfRenderer passes) off Windows, handing decoding, rotation and JPEG
// encoding to SkiaSharp.
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapRotation
{
    None = 0,
    Clockwise90Degrees = 1,
    Clockwise180Degrees = 2,
    Clockwise270Degrees = 3
}

public enum BitmapPixelFormat
{
    Bgra8 = 87
}

public enum BitmapAlphaMode
{
    Premultiplied = 0
}

public enum ExifOrientationMode
{
    IgnoreExifOrientation = 0
}

public enum ColorManagementMode
{
    DoNotColorManage = 0
}

/// <summary>The transform applied while decoding; only rotation is carried.</summary>
public sealed class BitmapTransform
{
    public BitmapRotation Rotation { get; set; }
}

/// <summary>Decoded pixels in BGRA8, premultiplied.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(SKBitmap bitmap) => Bitmap = bitmap;

    internal SKBitmap Bitmap { get; }

    public void Dispose() => Bitmap.Dispose();
}

/// <summary>Decodes an image from the stream's current position.</summary>
public sealed class BitmapDecoder
{
    private readonly byte[] _encoded;

    private BitmapDecoder(byte[] encoded) => _encoded = encoded;

    public static async Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
    {
        using var rest = new MemoryStream();
        await stream.Stream.CopyToAsync(rest);
        return new BitmapDecoder(rest.ToArray());
    }

    /// <summary>Decodes to BGRA8 premultiplied, then turns the image clockwise by the transform's rotation.</summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(
        BitmapPixelFormat pixelFormat,
        BitmapAlphaMode alphaMode,
        BitmapTransform transform,
        ExifOrientationMode exifOrientationMode,
        ColorManagementMode colorManagementMode)
    {
        using var codec = SKCodec.Create(new MemoryStream(_encoded))
            ?? throw new InvalidDataException("The stream holds no image that can be decoded.");
        var info = codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Premul);
        var decoded = SKBitmap.Decode(codec, info);

        var degrees = transform.Rotation switch
        {
            BitmapRotation.Clockwise90Degrees => 90,
            BitmapRotation.Clockwise180Degrees => 180,
            BitmapRotation.Clockwise270Degrees => 270,
            _ => 0
        };
        if (degrees == 0)
            return Task.FromResult(new SoftwareBitmap(decoded));

        using (decoded)
        {
            var swap = degrees != 180;
            var rotated = new SKBitmap(new SKImageInfo(
                swap ? decoded.Height : decoded.Width,
                swap ? decoded.Width : decoded.Height,
                SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(rotated);
            canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
            canvas.RotateDegrees(degrees);
            canvas.Translate(-decoded.Width / 2f, -decoded.Height / 2f);
            canvas.DrawBitmap(decoded, 0, 0, SKSamplingOptions.Default, null);
            return Task.FromResult(new SoftwareBitmap(rotated));
        }
    }
}

/// <summary>Encodes a <see cref="SoftwareBitmap"/> into the stream when flushed.</summary>
public sealed class BitmapEncoder
{
    /// <summary>The WinRT id of the JPEG encoder, the only one here.</summary>
    public static Guid JpegEncoderId { get; } = new("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");

    private readonly InMemoryRandomAccessStream _stream;
    private SoftwareBitmap? _bitmap;

    private BitmapEncoder(InMemoryRandomAccessStream stream) => _stream = stream;

    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, InMemoryRandomAccessStream stream)
    {
        if (encoderId != JpegEncoderId)
            throw new NotSupportedException($"Encoder {encoderId} is not available; only JPEG is.");
        return Task.FromResult(new BitmapEncoder(stream));
    }

    public void SetSoftwareBitmap(SoftwareBitmap bitmap) => _bitmap = bitmap;

    /// <summary>Writes the JPEG at WinRT's default quality of 0.9.</summary>
    public Task FlushAsync()
    {
        if (_bitmap is null)
            throw new InvalidOperationException("No bitmap was set.");
        _bitmap.Bitmap.Encode(_stream.Stream, SKEncodedImageFormat.Jpeg, 90);
        return Task.CompletedTask;
    }
}
