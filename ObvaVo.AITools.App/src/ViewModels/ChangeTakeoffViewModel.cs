/*
 * Backs a dialog where the user picks a replacement takeoff item from two trees, existing document
 * items and template items, both filtered by one search string. The host fills the roots through
 * LoadExistingItems and LoadTemplates, calls EnsureStorageLoadedAsync when a lazy root is
 * expanded, and reads the chosen node and options after RequestClose reports true. Each load
 * reapplies the current search, so new nodes follow the visible filter. DeleteOriginalItem and
 * OnlySelectedSections switch each other off when turned on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObvaVo.AITools.App.Models;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>ViewModel for the 2-tab Change Takeoff dialog.
/// Tabs:
///   • Existing Items — takeoff items currently in the document (lazy items tree)
///   • Templates      — items from the user's takeoff template library (lazy items tree)
///
/// The view's TreeViewItem.Expanded event triggers a lazy load via the
/// LazyLoader on each TakeoffNode.</summary>
public partial class ChangeTakeoffViewModel : ObservableObject, IClosableViewModel
{
    public SelectedTakeoffItem Selection { get; }
    /// <summary>
    /// Prefers the parent item's class when present, otherwise the item's own class.
    /// </summary>
    public string FilterClass => Selection.ParentItemClass ?? Selection.ItemClass;

    // Reactive bindable state for the tab buttons. Kept in sync with
    // the underlying ActiveTabIndex via property setters below.
    public bool IsExistingItemsTab
    {
        get => ActiveTabIndex == 0;
        // Assigning false changes nothing, so a tab is left only by selecting the other one.
        set { if (value) ActiveTabIndex = 0; }
    }
    public bool IsTemplatesTab
    {
        get => ActiveTabIndex == 1;
        set { if (value) ActiveTabIndex = 1; }
    }

    public ObservableCollection<TakeoffNode> ExistingItemRoots { get; } = [];
    public ObservableCollection<TakeoffNode> TemplateRoots { get; } = [];

    /// <summary>
    /// Count items cannot be limited to selected sections; the comparison ignores case, so "count"
    /// disables it too.
    /// </summary>
    public bool SupportsOnlySelectedSections => !string.Equals(FilterClass, "Count", StringComparison.OrdinalIgnoreCase);

    [ObservableProperty] private bool _isLoadingExisting;
    [ObservableProperty] private bool _isLoadingTemplates;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private TakeoffNode? _selectedNode;
    [ObservableProperty] private bool _deleteOriginalItem;
    [ObservableProperty] private bool _onlySelectedSections;
    [ObservableProperty] private int _activeTabIndex;

    public bool CanOk => SelectedNode?.Kind == NodeKind.Item;
    public bool Confirmed { get; private set; }
    public event Action<bool>? RequestClose;

    public ChangeTakeoffViewModel(
        SelectedTakeoffItem selection,
        bool deleteOriginalItem = true,
        bool onlySelectedSections = false)
    {
        Selection = selection;
        _deleteOriginalItem = deleteOriginalItem;
        // Fields are assigned directly, so the mutual-exclusion handlers do not run here; a
        // requested true is dropped for Count items.
        _onlySelectedSections = SupportsOnlySelectedSections && onlySelectedSections;
    }

    public void LoadExistingItems(IEnumerable<TakeoffNode> roots)
    {
        ExistingItemRoots.Clear();
        foreach (var r in roots) ExistingItemRoots.Add(r);
        // Reapplies the current query so newly loaded nodes match the visibility of the rest.
        ApplySearchFilter(SearchText);
    }

    public void LoadTemplates(IEnumerable<TakeoffNode> roots)
    {
        TemplateRoots.Clear();
        foreach (var r in roots) TemplateRoots.Add(r);
        ApplySearchFilter(SearchText);
    }

    partial void OnSearchTextChanged(string value) => ApplySearchFilter(value);

    partial void OnSelectedNodeChanged(TakeoffNode? value)
    {
        OnPropertyChanged(nameof(CanOk));
        // OK's CanExecute reads CanOk, so the command must be re-queried on every selection
        // change; only an Item node enables it.
        OkCommand.NotifyCanExecuteChanged();
    }

    partial void OnDeleteOriginalItemChanged(bool value)
    {
        // Turning false leaves the other option alone, which ends the back-and-forth between the
        // two handlers.
        if (value)
            OnlySelectedSections = false;
    }

    partial void OnOnlySelectedSectionsChanged(bool value)
    {
        if (value)
            DeleteOriginalItem = false;
    }

    partial void OnActiveTabIndexChanged(int value)
    {
        // Both tab flags are computed from the index, so both are raised to refresh the two
        // buttons.
        OnPropertyChanged(nameof(IsExistingItemsTab));
        OnPropertyChanged(nameof(IsTemplatesTab));
    }

    /// <summary>Runs a lazy root's loader and replaces its children with the result.</summary>
    public async Task EnsureStorageLoadedAsync(TakeoffNode? root, CancellationToken ct = default)
    {
        // Skips non-lazy roots and roots mid-load, so a second expand during a load starts no
        // second loader.
        if (root is null || !root.IsLazyRoot || root.IsLoading) return;
        // A lazy root with no loader is marked loaded and keeps its current children.
        if (root.LazyLoader is null) { root.IsLoaded = true; return; }
        root.IsLoading = true;
        try
        {
            // Resuming on the captured context keeps the Children changes on the thread that owns
            // the bound collections.
            var children = await root.LazyLoader(ct).ConfigureAwait(true);
            root.Children.Clear();
            foreach (var c in children) root.Children.Add(c);
            root.IsLoaded = true;
            ApplySearchFilter(SearchText);
        }
        catch
        {
            // On failure the root's children are cleared and it is marked loaded before the
            // exception reaches the caller; finally resets IsLoading either way.
            root.Children.Clear();
            root.IsLoaded = true;
            throw;
        }
        finally { root.IsLoading = false; }
    }

    [RelayCommand(CanExecute = nameof(CanOk))]
    private void Ok()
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

    private void ApplySearchFilter(string query)
    {
        // An empty or whitespace-only query makes every node in both trees visible.
        if (string.IsNullOrWhiteSpace(query))
        {
            foreach (var r in ExistingItemRoots) SetVisibilityRecursive(r, true);
            foreach (var r in TemplateRoots) SetVisibilityRecursive(r, true);
            return;
        }
        foreach (var r in ExistingItemRoots) ApplyFilterRecursive(r, query);
        foreach (var r in TemplateRoots) ApplyFilterRecursive(r, query);
    }

    private static bool ApplyFilterRecursive(TakeoffNode node, string query)
    {
        var selfMatches = node.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
        // Items are treated as leaves and show only when their own name contains the query.
        if (node.Kind == NodeKind.Item)
        {
            node.IsVisible = selfMatches;
            return selfMatches;
        }
        var anyChildVisible = false;
        // Every child is visited, without stopping at the first match, so each subtree gets its
        // visibility set.
        foreach (var c in node.Children)
            if (ApplyFilterRecursive(c, query)) anyChildVisible = true;
        // A group stays visible when its name or any descendant matches, e.g. query "wall" keeps
        // group "Interior" shown for its item "Wall A"; a matching group still hides children that
        // do not match.
        node.IsVisible = selfMatches || anyChildVisible;
        return node.IsVisible;
    }

    private static void SetVisibilityRecursive(TakeoffNode node, bool visible)
    {
        node.IsVisible = visible;
        foreach (var c in node.Children) SetVisibilityRecursive(c, visible);
    }
}
