using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.ViewModels;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Summary dialog for the Auto Bookmark Creator.
/// </summary>
public partial class AutoBookmarkSummaryDialog : AIToolsDialogBase
{
    /// <summary>
    /// Window settings and view model close handling come from AIToolsDialogBase.
    /// </summary>
    public AutoBookmarkSummaryDialog()
    {
        InitializeComponent();
    }
}
