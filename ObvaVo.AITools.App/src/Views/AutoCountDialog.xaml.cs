/*
 * Shows a help popup beside the help icon while the mouse is over it. Entering the icon measures
 * the popup content, positions the popup from the mouse point and opens it. Leaving the icon
 * closes the popup only once the pointer is over neither the icon nor the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObvaVo.AITools.App.Views;

public partial class AutoCountDialog : AIToolsDialogBase
{
    public AutoCountDialog()
    {
        InitializeComponent();
    }
    
    private void HelpIcon_MouseEnter(object sender, MouseEventArgs e)
    {
        // Measure popup to get its size
        if (HelpPopup.Child is FrameworkElement popupContent)
        {
            // The content is measured at most 280 wide with unlimited height, so DesiredSize is
            // known before the popup opens.
            popupContent.Measure(new Size(280, double.PositiveInfinity));
        }
        
        var popupWidth = (HelpPopup.Child as FrameworkElement)?.DesiredSize.Width ?? 0;
        var popupHeight = (HelpPopup.Child as FrameworkElement)?.DesiredSize.Height ?? 0;
        
        var iconPosition = e.GetPosition(HelpIcon);
        // With the mouse at (5, 8) inside the icon and a 200 by 100 popup, the offsets become
        // (205, -92).
        HelpPopup.HorizontalOffset = iconPosition.X + popupWidth;
        HelpPopup.VerticalOffset = iconPosition.Y - popupHeight;
        
        HelpPopup.IsOpen = true;
    }
    
    private void HelpIcon_MouseLeave(object sender, MouseEventArgs e)
    {
        // Use delayed check to allow mouse to move to popup
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Background priority lets pending input run first, so IsMouseOver reflects where the
            // pointer ended up.
            if (!HelpIcon.IsMouseOver && !HelpPopup.IsMouseOver)
            {
                HelpPopup.IsOpen = false;
            }
        }), DispatcherPriority.Background);
    }
}
