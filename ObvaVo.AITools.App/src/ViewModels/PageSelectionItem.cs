/*
 * A checkable page entry: identifier and name are set once, while IsSelected notifies bindings of
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObvaVo.AITools.App.ViewModels;

public partial class PageSelectionItem : ObservableObject
{
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    [ObservableProperty] private bool _isSelected;
}
