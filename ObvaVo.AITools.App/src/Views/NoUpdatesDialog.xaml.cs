/*
 * Modal dialog stating that no update is available, with the running assembly's version filled in
 * at construction; OK closes it with a true dialog result.
 */
using System.Reflection;
using System.Windows;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Informs the user that no updates are available and shows the current version.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0079:Remove unnecessary suppression", Justification = "For SuppressMessage attributes below")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0130:Namespace does not match folder structure", Justification = "Views are in Views folder but use top-level namespace")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0290:Use primary constructor", Justification = "Primary constructors have compatibility issues with this project configuration")]
public partial class NoUpdatesDialog : AIToolsDialogBase
{
	public NoUpdatesDialog()
	{
		InitializeComponent();
		var version = Assembly.GetExecutingAssembly().GetName().Version;
		this.VersionText.Text = "Current version: " + (version?.ToString(3) ?? "unknown");
	}

	private void OnOk(object sender, RoutedEventArgs e)
	{
		this.DialogResult = true;
		this.Close();
	}
}
