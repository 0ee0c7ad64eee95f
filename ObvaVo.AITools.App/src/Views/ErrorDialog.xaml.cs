/*
 * Modal dialog that shows a header and message supplied by the caller and closes with a true
 * dialog result when OK is pressed.
 */
using System.Windows;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Interaction logic for ErrorDialog.xaml
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class ErrorDialog : AIToolsDialogBase
{
	public ErrorDialog(string header, string message)
	{
		InitializeComponent();
		HeaderText.Text = header;
		MessageText.Text = message;
	}

	private void OnOk(object sender, RoutedEventArgs e)
	{
		// Setting DialogResult throws unless the window was opened with ShowDialog, so this dialog
		// is meant to be shown modally.
		this.DialogResult = true;
		this.Close();
	}
}
