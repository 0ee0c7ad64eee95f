/*
 * Loads the progress dialog's XAML-defined content, then makes the supplied view model its data
 * context.
 */
using ObvaVo.AITools.App.ViewModels;
using System.Windows.Interop;

namespace ObvaVo.AITools.App.Views;

public partial class AITakeoffProgressDialog : AIToolsDialogBase
{
    public AITakeoffProgressDialog(AITakeoffProgressViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
