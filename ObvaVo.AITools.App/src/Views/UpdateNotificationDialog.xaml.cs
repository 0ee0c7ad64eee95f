/*
 * Tells the user that a downloaded update is ready and records whether they chose to install it.
 * Administrators are offered Update Now, with Later shown only when CanDefer is set. Other users
 * see neither button and get OK instead. Unless CanDefer is set, OnClosing cancels every close,
 * the title bar's included, until a button handler sets _allowClose. Callers read UpgradeRequested
 * or the dialog result after ShowDialog returns.
 */
using System.ComponentModel;
using System.Windows;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Tells the user that a BelveRia™ update has been downloaded. Administrators
/// can start the install; other users are told that an administrator must install it.
/// Unless deferring is allowed, the dialog cannot be dismissed without a choice.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class UpdateNotificationDialog : AIToolsDialogBase
{
    public bool UpgradeRequested { get; private set; }

    /// <summary>
    /// Read by both the constructor and OnClosing; when false, Later is hidden for administrators
    /// and the window closes only through a handler that sets _allowClose.
    /// </summary>
    private static readonly bool CanDefer;
    private bool _allowClose;

    public UpdateNotificationDialog(string version, bool isAdmin = true)
    {
        InitializeComponent();
        if (isAdmin)
        {
            MessageText.Text = $"BelveRia™ version {version} has been downloaded.\n\nObvaVo will shutdown to install updates.";
            if (!CanDefer)
            {
                LaterButton.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            MessageText.Text = $"BelveRia™ version {version} has been downloaded.\n\nAn administrator login is required to install this update. The update will install automatically the next time an administrator opens ObvaVo.";
            LaterButton.Visibility = Visibility.Collapsed;
            UpdateNowButton.Visibility = Visibility.Collapsed;
            OkButton.Visibility = Visibility.Visible;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!CanDefer && !_allowClose)
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    private void OnUpdateNow(object sender, RoutedEventArgs e)
    {
        // Must come before DialogResult, because setting DialogResult starts closing and OnClosing
        // would otherwise cancel it; the same order holds in OnLater.
        _allowClose = true;
        this.UpgradeRequested = true;
        this.DialogResult = true;
        this.Close();
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        _allowClose = true;
        this.DialogResult = false;
        this.Close();
    }
}
