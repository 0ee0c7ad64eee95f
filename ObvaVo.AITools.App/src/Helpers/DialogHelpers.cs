using System.Windows;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Shared WPF <see cref="MessageBox"/> helpers for consistent yellow warning styling.
/// Reduces boilerplate across all dialog windows.
/// </summary>
internal static class DialogHelpers
{
    /// <summary>
    /// Shows a yellow warning icon (⚠️) message box with OK button.
    /// Used for validation issues, missing data prompts, and mismatch warnings.
    /// </summary>
    public static void ShowWarningMessageBox(string message, string title)
    {
        MessageBox.Show(
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
