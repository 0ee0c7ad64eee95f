/*
 * Holds the pages offered for processing, their checked state, a name filter and an optional cap
 * on how many can be checked, and closes the host dialog through RequestClose. LoadPages fills the
 * list and attaches a handler to each item that enforces the cap and republishes the counts and
 * Submit's enabled state. The filtered view drives both the list display and which items SelectAll
 * touches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// ViewModel for page selection
/// </summary>
public partial class PageSelectionViewModel : ObservableObject, IClosableViewModel
{
    public ObservableCollection<PageSelectionItem> Pages { get; } = new();
    /// <summary>
    /// Default collection view over Pages with FilterPages attached; it is refreshed whenever
    /// FilterText changes.
    /// </summary>
    public ICollectionView PagesView { get; }

    [ObservableProperty] private string _subtitle = "Select the pages you'd like to process";

    [ObservableProperty] private string _dialogTitle = "ObvaVo AI Tools — Page Selection";

    [ObservableProperty] private string _submitButtonText = "Submit";

    [ObservableProperty] private bool _showDisclaimer;

    [ObservableProperty] private string _filterText = string.Empty;

    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// 0 or less means no cap on selections.
    /// </summary>
    [ObservableProperty] private int _maxSelectionCount;

    /// <summary>
    /// Recounted on every read, so change notifications for it are raised by hand whenever an
    /// item's selection changes.
    /// </summary>
    public int SelectedCount => Pages.Count(p => p.IsSelected);

    public bool IsAtSelectionLimit => MaxSelectionCount > 0 && SelectedCount >= MaxSelectionCount;

    public int TotalCount => Pages.Count;

    public bool Confirmed { get; private set; }

    public event Action<bool>? RequestClose;

    public PageSelectionViewModel()
    {
        PagesView = CollectionViewSource.GetDefaultView(Pages);
        PagesView.Filter = FilterPages;
    }

    partial void OnFilterTextChanged(string value)
    {
        PagesView.Refresh();
    }

    /// <summary>
    /// Loads pages and optionally pre-selects the one matching the given GUID.
    /// </summary>
    /// <param name="pages">Pages as (Guid, Name) tuples.</param>
    /// <param name="preSelectedGuid">GUID to pre-select, or null for none.</param>
    public void LoadPages(IEnumerable<(string Guid, string Name)> pages, string? preSelectedGuid = null)
    {
        Pages.Clear();
        foreach (var (guid, name) in pages)
        {
            var item = new PageSelectionItem
            {
                Guid = guid,
                Name = name
            };

            // The match ignores case. Pre-selection happens before the handler is attached, so it
            // is not checked against the cap, and the counts are announced once after the loop.
            if (string.Equals(guid, preSelectedGuid, System.StringComparison.OrdinalIgnoreCase))
                item.IsSelected = true;

            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PageSelectionItem.IsSelected))
                {
                    // Enforces the cap after the fact. With a cap of 3 and three pages checked,
                    // checking a fourth makes SelectedCount 4, so that page is unchecked again.
                    // That change re-enters this handler with IsSelected false, and that call
                    // raises the notifications.
                    if (item.IsSelected && MaxSelectionCount > 0 && SelectedCount > MaxSelectionCount)
                    {
                        item.IsSelected = false;
                        return;
                    }
                    OnPropertyChanged(nameof(SelectedCount));
                    OnPropertyChanged(nameof(IsAtSelectionLimit));
                    SubmitCommand.NotifyCanExecuteChanged();
                }
            };
            Pages.Add(item);
        }

        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(IsAtSelectionLimit));
        SubmitCommand.NotifyCanExecuteChanged();
    }

    public List<string> GetSelectedPageGuids() => Pages.Where(p => p.IsSelected).Select(p => p.Guid).ToList();

    private bool FilterPages(object obj)
    {
        if (obj is not PageSelectionItem item) return false;
        if (string.IsNullOrWhiteSpace(FilterText)) return true;
        return item.Name.Contains(FilterText, StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Only items that pass the current filter are toggled; hidden items keep their state but
        // still count toward the cap.
        var visibleItems = Pages.Where(p => PagesView.Filter == null || PagesView.Filter(p)).ToList();
        // This is also true for an empty visible list, which then leaves nothing to change.
        var allVisibleSelected = visibleItems.All(p => p.IsSelected);

        if (allVisibleSelected)
        {
            foreach (var page in visibleItems)
                page.IsSelected = false;
        }
        else
        {
            // Example: with a cap of 5, 2 pages already checked (one of them hidden) and 10
            // unchecked visible pages, the first 3 in list order are checked.
            var limit = MaxSelectionCount > 0 ? MaxSelectionCount : int.MaxValue;
            var currentCount = SelectedCount;
            foreach (var page in visibleItems)
            {
                if (!page.IsSelected)
                {
                    if (currentCount >= limit)
                        break;
                    page.IsSelected = true;
                    currentCount++;
                }
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private void Submit()
    {
        Confirmed = true;
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Submit stays disabled until at least one page is checked; LoadPages and each selection
    /// change refresh this state.
    /// </summary>
    private bool CanSubmit() => SelectedCount > 0;

    [RelayCommand]
    private void Back()
    {
        // Back closes with false and leaves Confirmed false.
        Confirmed = false;
        RequestClose?.Invoke(false);
    }
}
