/*
 * Welcome dialog model: Next and Cancel set Confirmed and raise RequestClose with the same value,
 * and DontShowAgain holds a bindable checkbox state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObvaVo.AITools.App.ViewModels;

public partial class AITakeoffWelcomeViewModel : ObservableObject, IClosableViewModel
{
    public bool Confirmed { get; private set; }

    public event Action<bool>? RequestClose;

    [RelayCommand]
    private void Next() { Confirmed = true; RequestClose?.Invoke(true); }

    [RelayCommand]
    private void Cancel() { Confirmed = false; RequestClose?.Invoke(false); }

    [ObservableProperty]
    private bool _dontShowAgain;
}
