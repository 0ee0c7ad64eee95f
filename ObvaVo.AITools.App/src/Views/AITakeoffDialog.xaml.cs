/*
 * Code-behind for the takeoff counter window that filters what can enter the default height box.
 * Typed text and pasted text go through the same check. The box's text, minus any selected span
 * the input would replace, is passed with the new text to NumericInputValidator, and input it
 * rejects is dropped.
 */
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Dialog for the takeoff counter. Toolbar (Default Height, plumbing, doors, other) is in the dialog.
/// </summary>
public partial class AITakeoffDialog : AIToolsDialogBase
{
    public AITakeoffDialog()
    {
        InitializeComponent();
    }

    private void DefaultHeightTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        // The selection is removed first because typing replaces it; for example, with text 12.5
        // and the 2 selected, the check sees 1.5 plus the typed text.
        string candidateText = textBox.SelectionLength > 0
            ? textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            : textBox.Text;
        e.Handled = !NumericInputValidator.IsValidCandidate(candidateText, e.Text);
    }

    private void DefaultHeightTextBox_OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            e.CancelCommand();
            return;
        }
        // A paste with no text form is cancelled outright rather than checked.
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }
        string pasteText = (string)e.DataObject.GetData(DataFormats.Text);
        string candidateText = textBox.SelectionLength > 0
            ? textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            : textBox.Text;
        if (!NumericInputValidator.IsValidCandidate(candidateText, pasteText))
            e.CancelCommand();
    }
}
