/*
 * Loads the linear takeoff window's markup; staying on top and closing on a view-model request
 * come from AIToolsDialogBase.
 */
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.ViewModels;
using System.Windows.Controls;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Dialog for linear takeoff.
/// </summary>
public partial class AITakeoffLinearDialog : AIToolsDialogBase
{
    public AITakeoffLinearDialog()
    {
        InitializeComponent();
    }
}
