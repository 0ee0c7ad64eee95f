/*
 * Code-behind for a results dialog that only loads its XAML-defined content.
 */
using System.Windows;
using ObvaVo.AITools.App.ViewModels;

namespace ObvaVo.AITools.App.Views;

public partial class AutoScaleResultsDialog : AIToolsDialogBase
{
    public AutoScaleResultsDialog()
    {
        InitializeComponent();
    }
}
