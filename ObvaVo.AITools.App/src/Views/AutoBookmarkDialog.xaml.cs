using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.ViewModels;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Dialog for the Auto Bookmark Creator.
/// View model RequestClose is handled by AIToolsDialogBase and sets DialogResult when thread-modal.
/// </summary>
public partial class AutoBookmarkDialog : AIToolsDialogBase
{
    /// <summary>
    /// The opener must set the owner and centering through SetOwnerFromHandle.
    /// </summary>
    public AutoBookmarkDialog()
    {
        InitializeComponent();
    }
}
