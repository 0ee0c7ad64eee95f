/*
 * Modal notice with fixed text and one OK button; the code-behind makes no connection attempt or
 * retry itself.
 */
using System.Windows;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Shown when ObvaVo cannot be reached.
/// User must start ObvaVo manually and retry.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class ObvaVoUnreachableDialog : AIToolsDialogBase
{
	public ObvaVoUnreachableDialog()
	{
		InitializeComponent();
	}

	private void OnOk(object sender, RoutedEventArgs e)
	{
		// Closing through OK makes ShowDialog return true, while closing from the title bar
		// returns false; assigning DialogResult requires the window to be shown with ShowDialog.
		this.DialogResult = true;
		this.Close();
	}
}
