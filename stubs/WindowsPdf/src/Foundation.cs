// Stands in for Windows.Foundation.Size, the type of Windows.Data.Pdf.PdfPage.Size, off Windows.
namespace Windows.Foundation;

/// <summary>A width and height in device-independent (1/96-inch) units, as WinRT measures pages.</summary>
public readonly record struct Size(double Width, double Height);
