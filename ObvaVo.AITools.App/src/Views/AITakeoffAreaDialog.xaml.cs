/*
 * Loads the area takeoff window's markup; AIToolsDialogBase makes it topmost, fixed-size and
 * closable by its view model.
 */
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.ViewModels;
using System.Windows.Controls;

namespace ObvaVo.AITools.App.Views;

/// <summary>
/// Dialog for area takeoff.
/// </summary>
public partial class AITakeoffAreaDialog : AIToolsDialogBase
{
    public AITakeoffAreaDialog()
    {
        InitializeComponent();
    }
}
