/*
 * Code-behind for a page selection dialog that only builds the controls declared in its XAML;
 * unlike the other dialogs it has no OK handler and does not set DialogResult in this code.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Interaction logic for PageSelectionDialog.xaml
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class PageSelectionDialog : AIToolsDialogBase
{
    public PageSelectionDialog()
    {
        InitializeComponent();
    }
}
