using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Turns a base64 icon (the PNG text a <c>TakeoffNode.IconBase64</c> holds) into an image for
/// <c>Image.Source</c>, which cannot take the string itself. No or unreadable text gives no image.
/// </summary>
internal sealed class Base64ImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string base64 || base64.Length == 0)
            return null;

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes now, so the stream is not needed once EndInit returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(System.Convert.FromBase64String(base64));
            image.EndInit();
            image.Freeze();
            return image;
        }
        // Bad base64 or image bytes (FileFormatException is a FormatException) or no decoder for them.
        catch (Exception ex) when (ex is FormatException or NotSupportedException)
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
