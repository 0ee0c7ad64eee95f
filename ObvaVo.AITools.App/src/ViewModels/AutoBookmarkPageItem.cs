/*
 * Selectable page entry, fixed to a guid and name at creation, whose IsSelected raises change
 * notifications for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObvaVo.AITools.App.ViewModels;

public partial class AutoBookmarkPageItem : ObservableObject
{
    public string Guid { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;
}
