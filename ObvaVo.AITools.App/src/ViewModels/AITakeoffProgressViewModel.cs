using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// A progress bar with a count and a cancel button, backing the desktop
/// modal's progress dialog.
/// </summary>
public partial class AITakeoffProgressViewModel : ObservableObject
{
    private readonly Action _onCancel;

    public AITakeoffProgressViewModel(int total, Action onCancel)
    {
        // Total is not validated; zero is handled by Fraction returning 0.
        Total = total;
        _onCancel = onCancel;
    }

    /// <summary>Pages in the run — fixed.</summary>
    public int Total { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(Fraction))]
    private int _completed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isCancelling;

    /// <summary>Monotonic raise of the completion counter;
    /// late, out-of-order reports can never move the bar backwards.</summary>
    public void ReportCompleted(int completed)
    {
        // Lower or equal values are ignored, so reporting 3 after 5 leaves the bar at 5.
        if (completed > Completed)
        {
            Completed = completed;
        }
    }

    /// <summary>Caption under the bar.</summary>
    public string StatusText => IsCancelling ? "Cancelling…" : $"Analyzed {Completed} of {Total} page(s)…";

    /// <summary>0..1 progress fraction for the bar.</summary>
    public double Fraction => Total != 0 ? Math.Min(1, (double)Completed / Total) : 0;

    /// <summary>Marks the run as cancelling and invokes the cancel callback once.</summary>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Guards direct calls that bypass CanExecute, keeping the callback to a single invocation.
        if (IsCancelling)
        {
            return;
        }

        // Set before the callback so the caption and disabled button update even if the callback
        // throws.
        IsCancelling = true;
        _onCancel();
    }

    /// <summary>
    /// Re-evaluated whenever IsCancelling changes, via NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanCancel() => !IsCancelling;
}
