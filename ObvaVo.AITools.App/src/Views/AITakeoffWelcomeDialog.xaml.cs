using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.ViewModels;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Welcome dialog for AI takeoff.
/// Call SetOwnerFromHandle from the code-behind that opens this dialog.
/// </summary>
public partial class AITakeoffWelcomeDialog : AIToolsDialogBase
{
    /// <summary>
    /// Inherits from the base: no taskbar entry, fixed size, always on top.
    /// </summary>
    public AITakeoffWelcomeDialog()
    {
        InitializeComponent();
    }
}
