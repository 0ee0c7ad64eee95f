using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// Named item with a selection flag that raises <see cref="SelectionChanged"/>
/// whenever the selection changes.
/// </summary>
public class SelectableItem : ObservableObject
{
    private string _name = string.Empty;
    private bool _isSelected;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, so assigning the same
            // selection again never raises SelectionChanged.
            if (SetProperty(ref _isSelected, value))
            {
                SelectionChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Carries no arguments; handlers must read IsSelected themselves to learn the new state.
    /// </summary>
    public event Action? SelectionChanged;
}
