using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// ViewModel for the Auto Bookmark dialog.
/// Manages the page selection list, filtering, and marker style settings.
/// </summary>
public partial class AutoBookmarkViewModel : ObservableObject, IClosableViewModel
{
    #region Observable Properties

    /// <summary>
    /// The list of pages available for bookmarking.
    /// </summary>
    public ObservableCollection<AutoBookmarkPageItem> Pages { get; } = new();

    /// <summary>
    /// View of pages with filter applied.
    /// </summary>
    public ICollectionView PagesView { get; }

    /// <summary>
    /// Total count of pages in the list.
    /// </summary>
    public int TotalCount => Pages.Count;

    /// <summary>
    /// Count of pages with IsSelected == true.
    /// </summary>
    public int SelectedCount => Pages.Count(p => p.IsSelected);

    /// <summary>
    /// Text to filter the page list by name.
    /// </summary>
    [ObservableProperty]
    private string _filterText = string.Empty;

    /// <summary>
    /// True while page data are being loaded.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// The bookmark folder name.
    /// </summary>
    [ObservableProperty]
    private string _folderName = string.Empty;

    /// <summary>
    /// The selected highlighter color.
    /// </summary>
    [ObservableProperty]
    private Color _selectedColor = Colors.Red;

    /// <summary>
    /// Transparency value (0-255).
    /// </summary>
    [ObservableProperty]
    private int _transparency = 128;

    /// <summary>
    /// Selected highlighter shape.
    /// </summary>
    [ObservableProperty]
    private HighlighterShape _selectedShape;

    /// <summary>
    /// Selected highlighter size.
    /// </summary>
    [ObservableProperty]
    private HighlighterSize _selectedSize;

    #endregion

    #region Collection Properties

    /// <summary>
    /// Available highlighter shapes for selection.
    /// </summary>
    public HighlighterShape[] AvailableShapes { get; } =
        Enum.GetValues<HighlighterShape>();

    /// <summary>
    /// Available highlighter sizes for selection.
    /// </summary>
    public HighlighterSize[] AvailableSizes { get; } =
        Enum.GetValues<HighlighterSize>();

    #endregion

    #region Constructor

    public AutoBookmarkViewModel()
    {
        // Initialize the filtered view
        PagesView = CollectionViewSource.GetDefaultView(Pages);
        // The filter runs for each item on every Refresh, so changes to FilterText only take
        // effect when OnFilterTextChanged calls Refresh.
        PagesView.Filter = FilterPages;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Populates the page list from a collection of (Guid, Name) tuples.
    /// </summary>
    /// <param name="pages">The pages to load.</param>
    public void LoadPages(IEnumerable<(string Guid, string Name)> pages)
    {
        // Removing the items does not remove the handlers attached to them, and every call
        // attaches a new handler to each new item.
        Pages.Clear();

        foreach (var (guid, name) in pages)
        {
            // Every loaded page starts selected, so SelectedCount equals TotalCount right after
            // loading.
            var item = new AutoBookmarkPageItem
            {
                Guid = guid,
                Name = name,
                IsSelected = true // All pages selected by default
            };
            
            // Subscribe to property changes to update SelectedCount
            item.PropertyChanged += (_, e) =>
            {
                // Only IsSelected changes affect the count, so changes to other item properties
                // are ignored.
                if (e.PropertyName == nameof(AutoBookmarkPageItem.IsSelected))
                {
                    // SelectedCount is computed on every read, so this notification is what makes
                    // bound labels update after a single checkbox toggles.
                    OnPropertyChanged(nameof(SelectedCount));
                }
            };
            
            Pages.Add(item);
        }

        // TotalCount and SelectedCount are computed properties, so they must be raised once the
        // whole batch has been added.
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(SelectedCount));
    }

    /// <summary>
    /// Gets the GUIDs of all selected pages.
    /// </summary>
    /// <returns>List of selected page GUIDs.</returns>
    public List<string> GetSelectedPageGuids()
    {
        // Keeps the order of Pages, and includes selected pages that the current filter hides.
        return Pages.Where(p => p.IsSelected).Select(p => p.Guid).ToList();
    }

    /// <summary>
    /// Filter predicate for the page list.
    /// </summary>
    private bool FilterPages(object obj)
    {
        // Anything that is not a page item is hidden from the view.
        if (obj is not AutoBookmarkPageItem item) return false;

        // An empty or whitespace-only filter shows every page.
        if (string.IsNullOrWhiteSpace(FilterText)) return true;

        // Matches anywhere in the name, ignoring case, so "sheet" matches "A-Sheet 3".
        return item.Name.Contains(FilterText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the numeric size for the currently selected size.
    /// </summary>
    public int GetShapeSize() => SelectedSize switch
    {
        HighlighterSize.Small => 32,
        HighlighterSize.Medium => 48,
        HighlighterSize.Large => 64,
        _ => 32
    };

    /// <summary>
    /// Gets the Delphi-compatible RGB color value.
    /// </summary>
    public int GetDelphiColor()
    {
        // Packs the colour with red in the low byte and blue in the high byte, so pure red
        // (255,0,0) gives 255 and pure blue gives 16711680. Alpha is not included; transparency is
        // read separately.
        return (SelectedColor.B << 16) | (SelectedColor.G << 8) | SelectedColor.R;
    }

    #endregion

    #region Commands

    /// <summary>
    /// Checks all filtered pages.
    /// </summary>
    [RelayCommand]
    private void CheckAll()
    {
        // Work on the filtered list; materialized first to avoid mutating the collection being enumerated
        var filteredPages = Pages.Where(p => PagesView.Filter == null || PagesView.Filter(p)).ToList();
        // Only pages passing the current filter are affected; hidden pages keep their selection.
        foreach (var page in filteredPages)
        {
            page.IsSelected = true;
        }
    }

    /// <summary>
    /// Unchecks all filtered pages.
    /// </summary>
    [RelayCommand]
    private void UncheckAll()
    {
        // Work on the filtered list; materialized first to avoid mutating the collection being enumerated
        var filteredPages = Pages.Where(p => PagesView.Filter == null || PagesView.Filter(p)).ToList();
        // Pages hidden by the current filter are left selected.
        foreach (var page in filteredPages)
        {
            page.IsSelected = false;
        }
    }

    /// <summary>
    /// True when the user clicked Submit; false if they cancelled.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// Asks the host window to close; the argument carries whether the dialog was confirmed.
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// Confirms and closes the dialog.
    /// </summary>
    [RelayCommand]
    private void Submit()
    {
        // Set before raising RequestClose so a handler that closes the window already sees the
        // final value.
        Confirmed = true;
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Cancels and closes the dialog.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Reset so a reused instance does not keep an earlier confirmation.
        Confirmed = false;
        RequestClose?.Invoke(false);
    }

    #endregion

    #region Property Handlers

    partial void OnFilterTextChanged(string value)
    {
        // Re-applies FilterPages, which reads FilterText directly.
        PagesView.Refresh();
    }

    #endregion
}
