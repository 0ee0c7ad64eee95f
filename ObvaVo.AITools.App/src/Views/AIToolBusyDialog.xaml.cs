using System.Windows;
using System.Windows.Controls;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Fixed size dialog shown when the user tries to launch an AI tool while another one is running.
/// </summary>
public partial class AIToolBusyDialog : AIToolsDialogBase
{
    public AIToolBusyDialog(string runningTool, string requestedTool)
    {
        InitializeComponent();

        // Update the message with the appropriate text
        MessageText.Text = $"{runningTool} is currently running. " +
                          $"Please wait for it to finish before starting {requestedTool}.";
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // WPF throws when DialogResult is set on a window not opened with ShowDialog, so show this
        // dialog modally.
        DialogResult = true;
        Close();
    }
}
