/*
 * Holds the state of a two-step count dialog. On step 0 the user either types a title for a new
 * item or picks an existing item from a list filtered by search text. On step 1 the user selects
 * pages, which are fetched through the OnPagesNeeded callback the first time that step is reached.
 * The partial change hooks raise notifications for the computed properties, so bindings stay
 * current. Closing goes through RequestClose, and Confirmed and ReselectRequested tell the caller
 * how the dialog ended.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRia.SDK.Models.Common;
namespace ObvaVo.AITools.App.ViewModels;
public partial class AutoCountViewModel : ObservableObject, IClosableViewModel
{
    [ObservableProperty] private int _currentStep;
    [ObservableProperty] private bool _isNewItem = true;
    [ObservableProperty]
    private string _title = string.Empty;
    [ObservableProperty] private Color _selectedColor = Colors.Red;
    [ObservableProperty] private ShapeTypes _selectedShape = ShapeTypes.Line;

    /// <summary>
    /// Every ShapeTypes value except DummyDesignQuery, evaluated once per instance.
    /// </summary>
    public ShapeTypes[] AvailableShapes { get; } = Enum.GetValues<ShapeTypes>()
        .Where(s => s != ShapeTypes.DummyDesignQuery)
        .ToArray();

    private readonly ObservableCollection<ExistingCountItem> _existingItems = new();
    [ObservableProperty]
    private ExistingCountItem? _selectedExistingItem;
    [ObservableProperty] private string _searchFilter = string.Empty;
    [ObservableProperty] private string _screenshotPath = string.Empty;
    [ObservableProperty] private bool _matchLabel = true;

    public AutoCountViewModel()
    {
        // The default view wraps the private collection, so LoadExistingItems can change the items
        // and the view follows without being replaced.
        ExistingItemsView = CollectionViewSource.GetDefaultView(_existingItems);
        ExistingItemsView.Filter = FilterExistingItems;
    }

    // Steps
    public bool IsStep0 => CurrentStep == 0;
    public bool IsStep1 => CurrentStep == 1;

    public PageSelectionViewModel PageSelection { get; } = new();

    // Derived
    public bool IsExistingItem => !IsNewItem;
    /// <summary>
    /// For example, with IsNewItem true and Title "   ", this is false; with IsNewItem false, it
    /// becomes true once any existing item is selected.
    /// </summary>
    public bool CanProceed =>
        (IsNewItem && !string.IsNullOrWhiteSpace(Title)) ||
        (!IsNewItem && SelectedExistingItem is not null);
    public ICollectionView ExistingItemsView { get; }
    public bool HasScreenshot => !string.IsNullOrEmpty(ScreenshotPath);
    public bool CountSymbolsOnly => !MatchLabel;

    public void LoadExistingItems(IEnumerable<ExistingCountItem> items)
    {
        // Clearing first makes each call replace the list rather than append to it.
        _existingItems.Clear();
        foreach (var item in items)
            _existingItems.Add(item);
    }

    /// <summary>
    /// In existing mode with nothing selected, this yields an empty string rather than null.
    /// </summary>
    public string EffectiveTitle => IsNewItem ? Title : SelectedExistingItem?.Name ?? string.Empty;
    public string? SelectedExistingItemGuid => IsNewItem ? null : SelectedExistingItem?.Guid;

    /// <summary>Returns Win32 BGR format: B*65536 + G*256 + R</summary>
    public int GetDelphiColor() => SelectedColor.B * 65536 + SelectedColor.G * 256 + SelectedColor.R;

    public bool Confirmed { get; private set; }
    public bool ReselectRequested { get; private set; }
    public event Action<bool>? RequestClose;

    [RelayCommand] private void SetExistingMode() => IsNewItem = false;

    /// <summary>Called when the user lands on step 2 — triggers page loading.</summary>
    public Func<Task>? OnPagesNeeded { get; set; }

    [RelayCommand] private async Task Next()
    {
        CurrentStep = 1;
        // Pages are requested only while the list is empty, so going Back and then Next again does
        // not reload them.
        if (PageSelection.Pages.Count == 0 && OnPagesNeeded != null)
        {
            PageSelection.IsLoading = true;
            // The finally block clears IsLoading even when the callback throws; the exception
            // still reaches the command.
            try { await OnPagesNeeded(); }
            finally { PageSelection.IsLoading = false; }
        }
    }

    [RelayCommand] private void Back() => CurrentStep = 0;

    [RelayCommand]
    private void Submit()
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

    [RelayCommand]
    private void ReselectSymbol()
    {
        // Closes with false like Cancel but leaves Confirmed untouched, so the caller checks this
        // flag to tell a reselect from a cancel.
        ReselectRequested = true;
        RequestClose?.Invoke(false);
    }

    [RelayCommand] private void ClearSearch() => SearchFilter = string.Empty;

    /// <summary>
    /// IsStep0 and IsStep1 are computed, so they only refresh in bindings when these notifications
    /// are raised here.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsStep0));
        OnPropertyChanged(nameof(IsStep1));
    }
    /// <summary>
    /// CanProceed depends on IsNewItem, Title and SelectedExistingItem, so each of their hooks
    /// raises it.
    /// </summary>
    partial void OnIsNewItemChanged(bool value)
    {
        OnPropertyChanged(nameof(IsExistingItem));
        OnPropertyChanged(nameof(CanProceed));
    }
    partial void OnTitleChanged(string value) => OnPropertyChanged(nameof(CanProceed));
    partial void OnSelectedExistingItemChanged(ExistingCountItem? value) => OnPropertyChanged(nameof(CanProceed));
    /// <summary>
    /// Refresh re-runs FilterExistingItems over every item using the new text.
    /// </summary>
    partial void OnSearchFilterChanged(string value) => ExistingItemsView.Refresh();
    partial void OnScreenshotPathChanged(string value) => OnPropertyChanged(nameof(HasScreenshot));

    private bool FilterExistingItems(object obj)
    {
        // A blank filter shows every item; otherwise the match is a case-insensitive substring
        // test on Name, so "ALL" matches "Wall".
        if (obj is not ExistingCountItem item) return false;
        if (string.IsNullOrWhiteSpace(SearchFilter)) return true;
        return item.Name.Contains(SearchFilter, StringComparison.OrdinalIgnoreCase);
    }
}
