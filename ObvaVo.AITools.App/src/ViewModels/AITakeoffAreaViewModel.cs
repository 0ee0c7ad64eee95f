/*
 * Backs an area selection dialog: Ok and Cancel set Confirmed, then raise RequestClose with the
 * same flag, so the view can close and the caller can check Confirmed before using
 * SelectedAreaType.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// ViewModel for the AI Takeoff area selection dialog.
/// </summary>
public partial class AITakeoffAreaViewModel : ObservableObject, IClosableViewModel
{
    [ObservableProperty]
    private AreaType selectedAreaType;

    public bool Confirmed { get; private set; }

    public event Action<bool>? RequestClose;

    [RelayCommand]
    private void Ok()
    {
        // Confirmed is set before the event is raised, so RequestClose handlers already see the
        // final value.
        this.Confirmed = true;
        this.RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        this.Confirmed = false;
        this.RequestClose?.Invoke(false);
    }
}
