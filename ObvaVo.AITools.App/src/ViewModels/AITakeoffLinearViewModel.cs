using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRia.SDK.Models.Common;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// Optional-settings prompt shown on the desktop before AI Takeoff linear
/// items are submitted. Exposes the shape tag the detected linear items are
/// assigned and whether walls are included.
/// </summary>
public partial class AITakeoffLinearViewModel : ObservableObject, IClosableViewModel
{
    /// <summary>Shape tags offered in the dropdown.</summary>
    public IReadOnlyList<ShapeTypes> ShapeTagOptions { get; } = new ObservableCollection<ShapeTypes>
    {
        ShapeTypes.Default,
        ShapeTypes.Fence,
        ShapeTypes.Gate,
        ShapeTypes.Railing,
        ShapeTypes.Down,
        ShapeTypes.Guard,
    };

    /// <summary>
    /// Starts at Default, which matches the first entry in ShapeTagOptions.
    /// </summary>
    [ObservableProperty]
    private ShapeTypes _selectedShapeTag = ShapeTypes.Default;

    [ObservableProperty]
    private bool _includeWalls;

    /// <summary>True when the prompt was confirmed; false on cancel.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>Fires after <c>OkCommand</c>/<c>CancelCommand</c> execute.</summary>
    public event Action<bool>? RequestClose;

    [RelayCommand]
    private void Ok()
    {
        // Set before RequestClose so a handler closing the dialog already sees the final answer.
        Confirmed = true;
        // The flag passed to listeners always matches Confirmed.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Reset explicitly so a prompt reused after an earlier OK reports cancel correctly.
        Confirmed = false;
        RequestClose?.Invoke(false);
    }
}
