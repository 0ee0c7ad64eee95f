/*
 * Modal notice with fixed XAML text and an OK button; it runs no plan check itself and only closes
 * with a true dialog result when OK is pressed.
 */
using System.Windows;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Dialog displayed when a user attempts to use features that require an upgraded plan.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class UpgradeRequiredDialog : AIToolsDialogBase
{
    public UpgradeRequiredDialog()
    {
        InitializeComponent();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Set before Close so ShowDialog returns true; on a window not shown modally this
        // assignment throws.
        this.DialogResult = true;
        this.Close();
    }
}
