using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObvaVo.AITools.App.Models;

/// <summary>
/// A folder or item in the Change Takeoff trees (job items or template storages). Observable because
/// the trees bind to it and the search filter and lazy loading change it after it is shown.
/// </summary>
public partial class TakeoffNode : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string? _itemClass;
    [ObservableProperty] private string? _itemGuid;
    [ObservableProperty] private NodeKind _kind;
    [ObservableProperty] private string? _iconBase64;

    /// <summary>Null for an item of the open job; the template file for a template item.</summary>
    [ObservableProperty] private string? _templateFilePath;

    /// <summary>A root whose children come from <see cref="LazyLoader"/> on first expand.</summary>
    [ObservableProperty] private bool _isLazyRoot;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoaded;

    /// <summary>Starts visible; the search filter hides what does not match.</summary>
    [ObservableProperty] private bool _isVisible = true;

    public ObservableCollection<TakeoffNode> Children { get; } = [];

    public Func<CancellationToken, Task<IReadOnlyList<TakeoffNode>>>? LazyLoader { get; set; }
}
