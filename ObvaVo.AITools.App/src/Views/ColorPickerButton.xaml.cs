/*
 * A button control for choosing a color from a fixed grid of swatches, with a system color dialog
 * as a fallback. The chosen color is held in a two-way bindable property. Every change to that
 * property repaints the button's swatch border. Picking a swatch or using the dialog writes that
 * property and clears the drop-down toggle. The popup is placed directly below the button through
 * a custom placement callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObvaVo.AITools.App.Views;

public partial class ColorPickerButton : UserControl
{
    /// <summary>
    /// Defaults to red and binds two-way by default, so a plain binding pushes picks back to the
    /// source.
    /// </summary>
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorPickerButton),
            new FrameworkPropertyMetadata(Colors.Red, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedColorChanged));

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public ColorPickerButton()
    {
        InitializeComponent();
        // All instances share the one static swatch array as the grid's data.
        ColorGrid.DataContext = Swatches;
        // A placement callback is a delegate property, which XAML cannot name as a handler.
        ColorPopup.CustomPopupPlacementCallback = PositionPopup;
    }

    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The callback runs only when the value changes, not for the default red. Each change
        // builds a new brush.
        if (d is ColorPickerButton button && e.NewValue is Color color)
            button.SwatchBorder.Background = new SolidColorBrush(color);
    }

    private void OnSwatchClick(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext is the SwatchItem it was templated from. Clicks on
        // anything else are ignored.
        if (sender is FrameworkElement fe && fe.DataContext is SwatchItem swatch)
        {
            SelectedColor = swatch.Color;
            DropToggle.IsChecked = false;
        }
    }

    private void OnMoreColorsClick(object sender, RoutedEventArgs e)
    {
        // The toggle is cleared before the modal dialog opens.
        DropToggle.IsChecked = false;
        // WPF and System.Drawing colors are separate types, so the channels are copied one by one
        // in each direction.
        var dlg = new System.Windows.Forms.ColorDialog
        {
            Color = System.Drawing.Color.FromArgb(SelectedColor.A, SelectedColor.R, SelectedColor.G, SelectedColor.B),
            FullOpen = true,
            AnyColor = true
        };
        try
        {
            // Only OK changes the color. Cancel leaves SelectedColor as it was.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                SelectedColor = Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B);
        }
        finally
        {
            // Disposing in finally releases the dialog even if ShowDialog throws.
            dlg.Dispose();
        }
    }

    /// <summary>
    /// Forty named colors, listed in the order the grid receives them.
    /// </summary>
    private static readonly SwatchItem[] Swatches = new[]
    {
        new SwatchItem("Red",         Color.FromRgb(255,   0,   0)),
        new SwatchItem("Orange",      Color.FromRgb(255, 165,   0)),
        new SwatchItem("Yellow",      Color.FromRgb(255, 255,   0)),
        new SwatchItem("Lime",        Color.FromRgb(  0, 255,   0)),
        new SwatchItem("Green",       Color.FromRgb(  0, 128,   0)),
        new SwatchItem("Cyan",        Color.FromRgb(  0, 255, 255)),
        new SwatchItem("Blue",        Color.FromRgb(  0,   0, 255)),
        new SwatchItem("Purple",      Color.FromRgb(128,   0, 128)),
        new SwatchItem("Magenta",     Color.FromRgb(255,   0, 255)),
        new SwatchItem("Pink",        Color.FromRgb(255, 192, 203)),
        new SwatchItem("Dark Red",    Color.FromRgb(139,   0,   0)),
        new SwatchItem("Brown",       Color.FromRgb(139,  69,  19)),
        new SwatchItem("Gold",        Color.FromRgb(218, 165,  32)),
        new SwatchItem("Olive",       Color.FromRgb(128, 128,   0)),
        new SwatchItem("Dark Green",  Color.FromRgb(  0, 100,   0)),
        new SwatchItem("Teal",        Color.FromRgb(  0, 128, 128)),
        new SwatchItem("Navy",        Color.FromRgb(  0,   0, 128)),
        new SwatchItem("Indigo",      Color.FromRgb( 75,   0, 130)),
        new SwatchItem("Dark Violet", Color.FromRgb(148,   0, 211)),
        new SwatchItem("Salmon",      Color.FromRgb(250, 128, 114)),
        new SwatchItem("Light Red",   Color.FromRgb(255, 102, 102)),
        new SwatchItem("Peach",       Color.FromRgb(255, 218, 185)),
        new SwatchItem("Light Yellow",Color.FromRgb(255, 255, 153)),
        new SwatchItem("Light Green", Color.FromRgb(144, 238, 144)),
        new SwatchItem("Mint",        Color.FromRgb(152, 251, 152)),
        new SwatchItem("Light Cyan",  Color.FromRgb(175, 238, 238)),
        new SwatchItem("Light Blue",  Color.FromRgb(135, 206, 235)),
        new SwatchItem("Lavender",    Color.FromRgb(200, 162, 200)),
        new SwatchItem("Plum",        Color.FromRgb(221, 160, 221)),
        new SwatchItem("Light Pink",  Color.FromRgb(255, 182, 193)),
        new SwatchItem("Black",       Color.FromRgb(  0,   0,   0)),
        new SwatchItem("Dark Gray",   Color.FromRgb( 64,  64,  64)),
        new SwatchItem("Gray",        Color.FromRgb(128, 128, 128)),
        new SwatchItem("Silver",      Color.FromRgb(192, 192, 192)),
        new SwatchItem("Light Gray",  Color.FromRgb(224, 224, 224)),
        new SwatchItem("White",       Color.FromRgb(255, 255, 255)),
        new SwatchItem("Cornflower",  Color.FromRgb(100, 149, 237)),
        new SwatchItem("Steel Blue",  Color.FromRgb( 70, 130, 180)),
        new SwatchItem("Coral",       Color.FromRgb(255, 127,  80)),
        new SwatchItem("Tomato",      Color.FromRgb(255,  99,  71)),
    };

    /// <summary>
    /// The popup's top-left corner goes at the target's bottom-left. A 24-high target puts it at
    /// (0, 24). The vertical primary axis tells WPF to shift the popup vertically if it doesn't fit
    /// on screen.
    /// </summary>
    private CustomPopupPlacement[] PositionPopup(Size popupSize, Size targetSize, Point offset)
    {
        return new[]
        {
            new CustomPopupPlacement(new Point(0, targetSize.Height), PopupPrimaryAxis.Vertical)
        };
    }

    /// <summary>
    /// Brush is created once from Color when the record is built, so templates can bind to a ready
    /// brush.
    /// </summary>
    public record SwatchItem(string Name, Color Color)
    {
        public SolidColorBrush Brush { get; } = new(Color);
    }
}
