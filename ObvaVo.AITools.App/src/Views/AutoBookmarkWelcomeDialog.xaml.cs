/*
 * Code-behind for a dialog that only loads its XAML-defined content.
 */
using System.Windows;

namespace ObvaVo.AITools.App.Views;

public partial class AutoBookmarkWelcomeDialog : AIToolsDialogBase
{
    public AutoBookmarkWelcomeDialog()
    {
        InitializeComponent();
    }
}
