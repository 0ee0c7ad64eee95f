using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.ViewModels;
using System;
using System.Windows;
using System.Windows.Media;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Shared behavior for AI Tools dialogs (popups).
/// Set taskbar, disable resize, keep on top, and close when view model requests.
/// Call <see cref="SetOwnerFromHandle"/> from the code-behind that opens the dialog.
/// </summary>
public class AIToolsDialogBase : Window
{
    // DialogResult may be set only on a window opened by ShowDialog; another modal window on the
    // thread does not make this one modal.
    private bool _shownModally;

    public AIToolsDialogBase()
    {
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.White;
        Topmost = true;

        // Both handlers are virtual, so derived dialogs extend these steps by overriding.
        Loaded += OnDialogLoaded;
        ContentRendered += OnDialogContentRendered;
    }

    protected virtual void OnDialogLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is IClosableViewModel vm)
        {
            // This is wired on Loaded, so DataContext must be set before the window loads. A view
            // model assigned later never gets this close handler.
            vm.RequestClose += success =>
            {
                // Check if dialog is modal before setting DialogResult
                if (_shownModally)
                    DialogResult = success;
                Close();
            };
        }
    }

    /// <summary>Shows the dialog modally and remembers it, so a close request sets DialogResult.</summary>
    public new bool? ShowDialog()
    {
        _shownModally = true;
        return base.ShowDialog();
    }

    protected virtual void OnDialogContentRendered(object? sender, EventArgs e)
    {
        // Override in derived classes if content rendering is needed
    }

    /// <summary>
    /// Sets the dialog owner and centers it relative to the ObvaVo window and takeoff area (ImgView viewport).
    /// Call this from the code-behind that opens the dialog.
    /// </summary>
    public void SetOwnerFromHandle(nint mainWindowHandle, nint imgViewHandle = 0)
    {
        // With a zero handle the dialog stays unowned and keeps its default position.
        if (mainWindowHandle == 0)
            return;
        ObvaVoWindowHelper.SetOwnerAndCenter(this, mainWindowHandle, imgViewHandle);
    }
}
