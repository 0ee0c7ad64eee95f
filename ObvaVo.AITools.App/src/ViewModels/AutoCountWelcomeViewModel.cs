/*
 * Backs a welcome dialog: Next closes it confirmed, Cancel closes it unconfirmed, and
 * DontShowAgain is a bindable flag for the caller to read afterwards.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace ObvaVo.AITools.App.ViewModels;
public partial class AutoCountWelcomeViewModel : ObservableObject, IClosableViewModel
{
    [ObservableProperty] private bool _dontShowAgain;
    public bool Confirmed { get; private set; }
    public event Action<bool>? RequestClose;

    [RelayCommand]
    private void Next()
    {
        Confirmed = true;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Confirmed = false;
        RequestClose?.Invoke(false);
    }
}
