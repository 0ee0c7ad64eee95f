/*
 * Modal notice whose text comes entirely from its XAML; its only code is an OK handler that closes
 * it with a true dialog result.
 */
using System.Windows;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Interaction logic for SelectionRequiredDialog.xaml
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class SelectionRequiredDialog : AIToolsDialogBase
{
    public SelectionRequiredDialog()
    {
        InitializeComponent();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Assigning DialogResult is only valid on a window opened with ShowDialog; otherwise it
        // throws InvalidOperationException.
        this.DialogResult = true;
        this.Close();
    }
}
