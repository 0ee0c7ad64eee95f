using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// The small window in the bottom-right corner of the screen in which NotificationService shows
/// the commands' messages. It never takes focus, so a message does not interrupt work in ObvaVo.
/// </summary>
public partial class NotificationToast : Window
{
    public NotificationToast()
    {
        InitializeComponent();
        // The size follows the text, so the corner position is worked out again whenever it changes.
        SizeChanged += (_, _) => PlaceInCorner();
    }

    /// <summary>
    /// Shows <paramref name="message"/> in <paramref name="foreground"/>. A null
    /// <paramref name="progress"/> hides the bar; NaN or a negative value shows a bar without a
    /// known end; otherwise it is the fraction done, from 0 to 1.
    /// </summary>
    public void ShowMessage(string message, Brush foreground, double? progress)
    {
        MessageText.Text = message;
        MessageText.Foreground = foreground;
        if (progress is { } fraction)
        {
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadProgress.IsIndeterminate = double.IsNaN(fraction) || fraction < 0;
            if (!DownloadProgress.IsIndeterminate)
                DownloadProgress.Value = Math.Min(1, fraction);
        }
        else
        {
            DownloadProgress.Visibility = Visibility.Collapsed;
        }

        Show();
        PlaceInCorner();
    }

    private void PlaceInCorner()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Hide();

    /// <summary>
    /// One window serves every message, so closing it only hides it; a closed window could not be
    /// shown again.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }
}
