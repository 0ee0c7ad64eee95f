/*
 * Backs a two-step auto takeoff dialog. Step 0 collects Linear, Area and Count options under three
 * tabs, and step 1 lets the user pick pages from a filterable list; step 1 is reached only when
 * multi-page mode is on. Each option toggle re-notifies the summary counts, and HasAnySelection
 * gates the Continue command. Continue either submits at once or moves to page selection, awaiting
 * OnPagesNeeded while Pages is still empty. Submit and Cancel set Confirmed and raise
 * RequestClose. BuildOptions, GetSelectedCountNames, GetSelectedPageGuids and EffectiveWallHeight
 * turn the current state into outputs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.ViewModels;

public class AITakeoffViewModel : ObservableObject, IClosableViewModel
{
    /// <summary>
    /// Step index: 0 is the options step and 1 the page selection step.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// True only while OnPagesNeeded is being awaited during Continue.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Height returned by EffectiveWallHeight when DefaultHeightText does not parse as a number.
    /// </summary>
    public const double BlankHeightFallbackFeet = 1.0;

    /// <summary>
    /// Wires each command to its handler, attaches FilterPage to the default view of Pages, and
    /// fills the fixed Count item lists.
    /// </summary>
    public AITakeoffViewModel()
    {
        SelectLinearCommand = new RelayCommand(SelectLinear);
        SelectAreaCommand = new RelayCommand(SelectArea);
        SelectCountCommand = new RelayCommand(SelectCount);
        ContinueCommand = new AsyncRelayCommand(OnContinueAsync);
        BackCommand = new RelayCommand(OnBack);
        CancelCommand = new RelayCommand(OnCancel);
        SubmitCommand = new RelayCommand(OnSubmit);
        SelectAllPagesCommand = new RelayCommand(OnSelectAllPages);

        // The filter is re-run only when PageFilterText changes and refreshes the view.
        PagesView = CollectionViewSource.GetDefaultView(Pages);
        PagesView.Filter = FilterPage;

        InitializeCountItems();
    }

    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // IsOptionsPage and IsPageSelectionPage are computed from this value, so they are
            // re-notified only on a real change. Any value other than 0 or 1 makes both false.
            if (SetProperty(ref _currentPage, value))
            {
                OnPropertyChanged(nameof(IsOptionsPage));
                OnPropertyChanged(nameof(IsPageSelectionPage));
            }
        }
    }

    public bool IsOptionsPage => CurrentPage == 0;
    public bool IsPageSelectionPage => CurrentPage == 1;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public bool IsMultiPageEnabled { get; set; }
    /// <summary>
    /// In multi-page mode Continue goes to page selection first; otherwise it submits directly.
    /// </summary>
    public string ContinueButtonText => IsMultiPageEnabled ? "Next" : "Run Auto Takeoff";
    /// <summary>
    /// Continue awaits this only when it is set and Pages is empty, with IsLoading true for the
    /// duration.
    /// </summary>
    public Func<Task>? OnPagesNeeded { get; set; }

    private TakeoffTypeTab _selectedType = TakeoffTypeTab.Linear;

    public TakeoffTypeTab SelectedType
    {
        get => _selectedType;
        set
        {
            // IsLinear, IsArea and IsCount derive from SelectedType, so all three are re-notified
            // to let bindings switch tabs.
            if (SetProperty(ref _selectedType, value))
            {
                OnPropertyChanged(nameof(IsLinear));
                OnPropertyChanged(nameof(IsArea));
                OnPropertyChanged(nameof(IsCount));
            }
        }
    }

    public bool IsLinear => SelectedType == TakeoffTypeTab.Linear;
    public bool IsArea => SelectedType == TakeoffTypeTab.Area;
    public bool IsCount => SelectedType == TakeoffTypeTab.Count;

    // --- Linear options ---

    private bool _walls;
    /// <summary>
    /// None means no shape was chosen, and BuildOptions then leaves the wall shape unset.
    /// </summary>
    private ShapeTypes _wallsShapeTag = ShapeTypes.None;
    private bool _painting;
    private ShapeTypes _paintingShapeTag = ShapeTypes.None;
    private bool _identifyExistingWalls;
    private ColorTypes _existingWallColor = ColorTypes.None;
    private ExistingWallsModes _existingWallsMode = ExistingWallsModes.Auto;
    private bool _defaultHeight;
    private string _defaultHeightText = string.Empty;

    public bool Walls
    {
        get => _walls;
        // Only the boolean toggles refresh the summary, because shape, colour and mode choices do
        // not affect the counts.
        set { if (SetProperty(ref _walls, value)) UpdateSummary(); }
    }

    public ShapeTypes WallsShapeTag { get => _wallsShapeTag; set => SetProperty(ref _wallsShapeTag, value); }

    public bool Painting
    {
        get => _painting;
        set { if (SetProperty(ref _painting, value)) UpdateSummary(); }
    }

    public ShapeTypes PaintingShapeTag { get => _paintingShapeTag; set => SetProperty(ref _paintingShapeTag, value); }
    public bool IdentifyExistingWalls { get => _identifyExistingWalls; set => SetProperty(ref _identifyExistingWalls, value); }
    public ColorTypes ExistingWallColor { get => _existingWallColor; set => SetProperty(ref _existingWallColor, value); }
    public ExistingWallsModes ExistingWallsMode { get => _existingWallsMode; set => SetProperty(ref _existingWallsMode, value); }
    public bool DefaultHeight { get => _defaultHeight; set => SetProperty(ref _defaultHeight, value); }
    public string DefaultHeightText { get => _defaultHeightText; set => SetProperty(ref _defaultHeightText, value); }

    /// <summary>
    /// Parses with the invariant culture and no thousands separator. For example, "8.5" gives 8.5,
    /// while "" or "8,5" fail and give 1.0.
    /// </summary>
    public double EffectiveWallHeight =>
        double.TryParse(DefaultHeightText, NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
            ? h
            : BlankHeightFallbackFeet;

    /// <summary>ShapeTypes values for the shape dropdown (excludes None, shown as placeholder).</summary>
    public IReadOnlyList<ShapeTypes> ShapeTagOptions { get; } = Enum.GetValues<ShapeTypes>()
        .Where(x => x != ShapeTypes.None)
        .ToList();

    /// <summary>ColorTypes values for the existing walls color dropdown (excludes None, shown as placeholder).</summary>
    public IReadOnlyList<ColorTypes> ColorOptions { get; } = Enum.GetValues<ColorTypes>()
        .Where(x => x != ColorTypes.None)
        .ToList();

    /// <summary>ExistingWallsModes values (excludes None, shown as placeholder).</summary>
    public IReadOnlyList<ExistingWallsModes> WallsModeOptions { get; } = Enum.GetValues<ExistingWallsModes>()
        .Where(x => x != ExistingWallsModes.None)
        .ToList();

    // --- Area options ---

    private bool _footprintArea;
    private bool _netArea;
    private bool _ceilings;
    private ShapeTypes _ceilingsShapeTag = ShapeTypes.None;

    public bool FootprintArea
    {
        get => _footprintArea;
        set { if (SetProperty(ref _footprintArea, value)) UpdateSummary(); }
    }

    public bool NetArea
    {
        get => _netArea;
        set { if (SetProperty(ref _netArea, value)) UpdateSummary(); }
    }

    public bool Ceilings
    {
        get => _ceilings;
        set { if (SetProperty(ref _ceilings, value)) UpdateSummary(); }
    }

    public ShapeTypes CeilingsShapeTag { get => _ceilingsShapeTag; set => SetProperty(ref _ceilingsShapeTag, value); }

    // --- Count options ---

    private bool _windowsEnabled;
    private ShapeTypes _windowsShapeTag = ShapeTypes.None;
    private bool _doorsEnabled;
    private bool _plumbingEnabled;
    private bool _otherEnabled;

    public bool WindowsEnabled
    {
        get => _windowsEnabled;
        set { if (SetProperty(ref _windowsEnabled, value)) UpdateSummary(); }
    }

    public ShapeTypes WindowsShapeTag { get => _windowsShapeTag; set => SetProperty(ref _windowsShapeTag, value); }

    public bool DoorsEnabled
    {
        get => _doorsEnabled;
        set { if (SetProperty(ref _doorsEnabled, value)) UpdateSummary(); }
    }

    public ObservableCollection<SelectableItem> DoorsItems { get; } = [];
    /// <summary>
    /// Joins the selected names in list order, so Door plus Uneven Door gives "Door, Uneven Door".
    /// With nothing selected it shows the placeholder.
    /// </summary>
    public string DoorsSelectedText => DoorsItems.Any(i => i.IsSelected) ? string.Join(", ", DoorsItems.Where(i => i.IsSelected).Select(i => i.Name)) : "Select Object(s)";

    public bool PlumbingEnabled
    {
        get => _plumbingEnabled;
        set { if (SetProperty(ref _plumbingEnabled, value)) UpdateSummary(); }
    }

    public ObservableCollection<SelectableItem> PlumbingItems { get; } = [];
    public string PlumbingSelectedText => PlumbingItems.Any(i => i.IsSelected) ? string.Join(", ", PlumbingItems.Where(i => i.IsSelected).Select(i => i.Name)) : "Select Object(s)";

    public bool OtherEnabled
    {
        get => _otherEnabled;
        set { if (SetProperty(ref _otherEnabled, value)) UpdateSummary(); }
    }

    public ObservableCollection<SelectableItem> OtherItems { get; } = [];
    public string OtherSelectedText => OtherItems.Any(i => i.IsSelected) ? string.Join(", ", OtherItems.Where(i => i.IsSelected).Select(i => i.Name)) : "Select Object(s)";

    private void InitializeCountItems()
    {
        // The handler is shared by every list and cannot tell which one its item belongs to, so it
        // re-notifies all three selected-text properties.
        void AddItem(ObservableCollection<SelectableItem> list, string name)
        {
            var item = new SelectableItem { Name = name };
            item.SelectionChanged += () =>
            {
                OnPropertyChanged(nameof(DoorsSelectedText));
                OnPropertyChanged(nameof(PlumbingSelectedText));
                OnPropertyChanged(nameof(OtherSelectedText));
            };
            list.Add(item);
        }

        // These lists are fixed, and GetSelectedCountNames returns these exact names.
        AddItem(DoorsItems, "Door");
        AddItem(DoorsItems, "Double Door");
        AddItem(DoorsItems, "Opposing Door");
        AddItem(DoorsItems, "Uneven Door");

        AddItem(PlumbingItems, "Bathtub");
        AddItem(PlumbingItems, "Double Sink");
        AddItem(PlumbingItems, "Floor Sink");
        AddItem(PlumbingItems, "Shower");
        AddItem(PlumbingItems, "Sink");
        AddItem(PlumbingItems, "Toilet");
        AddItem(PlumbingItems, "Urinal");

        AddItem(OtherItems, "Elevator");
    }

    // --- Summary counts ---

    public int LinearCount => (Walls ? 1 : 0) + (Painting ? 1 : 0);
    public int AreaCount => (FootprintArea ? 1 : 0) + (NetArea ? 1 : 0) + (Ceilings ? 1 : 0);
    public int CountTotal => (WindowsEnabled ? 1 : 0) + (DoorsEnabled ? 1 : 0) + (PlumbingEnabled ? 1 : 0) + (OtherEnabled ? 1 : 0);
    /// <summary>
    /// Gates Continue: with no toggle on in any tab, OnContinueAsync returns without acting.
    /// </summary>
    public bool HasAnySelection => LinearCount > 0 || AreaCount > 0 || CountTotal > 0;

    /// <summary>
    /// Called from each toggle setter. The counts are computed properties without backing fields,
    /// so bindings learn of changes only through these notifications.
    /// </summary>
    private void UpdateSummary()
    {
        OnPropertyChanged(nameof(LinearCount));
        OnPropertyChanged(nameof(AreaCount));
        OnPropertyChanged(nameof(CountTotal));
        OnPropertyChanged(nameof(HasAnySelection));
    }

    // --- Page selection ---

    public ObservableCollection<PageSelectionItem> Pages { get; } = [];

    private string _pageFilterText = string.Empty;
    public string PageFilterText
    {
        get => _pageFilterText;
        set
        {
            // A refresh is needed because ICollectionView does not re-evaluate its filter on its
            // own when the text changes.
            if (SetProperty(ref _pageFilterText, value))
                PagesView.Refresh();
        }
    }

    public ICollectionView PagesView { get; }

    /// <summary>
    /// Recounted on each read. LoadPages hooks every item so that a selection change re-notifies
    /// this count.
    /// </summary>
    public int SelectedPageCount => Pages.Count(p => p.IsSelected);
    public int TotalPageCount => Pages.Count;

    /// <summary>
    /// Replaces the whole page list. It pre-selects any page whose guid matches preSelectedGuid and
    /// hooks each item so the selected count stays current.
    /// </summary>
    public void LoadPages(IEnumerable<(string Guid, string Name)> pages, string? preSelectedGuid = null)
    {
        Pages.Clear();
        foreach (var (guid, name) in pages)
        {
            var item = new PageSelectionItem { Guid = guid, Name = name };
            // The match ignores case. A null preSelectedGuid matches no non-null guid, so nothing
            // is pre-selected.
            if (string.Equals(guid, preSelectedGuid, StringComparison.OrdinalIgnoreCase))
                item.IsSelected = true;
            // The hook is attached after the initial IsSelected is set, so the pre-selection
            // raises nothing here; the notifications after the loop cover it.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PageSelectionItem.IsSelected))
                    OnPropertyChanged(nameof(SelectedPageCount));
            };
            Pages.Add(item);
        }
        OnPropertyChanged(nameof(TotalPageCount));
        OnPropertyChanged(nameof(SelectedPageCount));
    }

    /// <summary>
    /// Includes selected pages hidden by the current filter, because it reads Pages rather than
    /// PagesView.
    /// </summary>
    public List<string> GetSelectedPageGuids() =>
        Pages.Where(p => p.IsSelected).Select(p => p.Guid).ToList();

    /// <summary>
    /// Collects item names from each enabled Count category into a case-insensitive set. For
    /// example, with Doors on and nothing picked plus Plumbing on with only Sink picked, the result
    /// is the four door names and Sink.
    /// </summary>
    public HashSet<string> GetSelectedCountNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (DoorsEnabled)
        {
            var selected = DoorsItems.Where(i => i.IsSelected).ToList();
            // An enabled category with no picked items contributes all of its items. A disabled
            // category contributes nothing, whatever is selected in it.
            foreach (var item in selected.Count > 0 ? (IEnumerable<SelectableItem>)selected : DoorsItems)
                names.Add(item.Name);
        }

        if (PlumbingEnabled)
        {
            var selected = PlumbingItems.Where(i => i.IsSelected).ToList();
            foreach (var item in selected.Count > 0 ? (IEnumerable<SelectableItem>)selected : PlumbingItems)
                names.Add(item.Name);
        }

        if (OtherEnabled)
        {
            var selected = OtherItems.Where(i => i.IsSelected).ToList();
            foreach (var item in selected.Count > 0 ? (IEnumerable<SelectableItem>)selected : OtherItems)
                names.Add(item.Name);
        }

        return names;
    }

    // --- Commands ---

    public ICommand SelectLinearCommand { get; }
    public ICommand SelectAreaCommand { get; }
    public ICommand SelectCountCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SubmitCommand { get; }
    public ICommand SelectAllPagesCommand { get; }

    /// <summary>
    /// Set before RequestClose is raised, so handlers of the event already see the final value.
    /// </summary>
    public bool Confirmed { get; private set; }

    public event Action<bool>? RequestClose;

    /// <summary>
    /// Does nothing without a selection. In single-page mode it submits at once; otherwise it moves
    /// to page selection and loads pages only on the first visit.
    /// </summary>
    private async Task OnContinueAsync()
    {
        if (!HasAnySelection)
            return;

        if (!IsMultiPageEnabled)
        {
            OnSubmit();
            return;
        }

        CurrentPage = 1;

        // Pages that are already loaded are kept when the user goes Back and Continues again, so
        // the callback is not repeated.
        if (Pages.Count == 0 && OnPagesNeeded is not null)
        {
            IsLoading = true;
            try
            {
                await OnPagesNeeded();
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    private void OnBack() => CurrentPage = 0;

    private void OnCancel()
    {
        Confirmed = false;
        RequestClose?.Invoke(false);
    }

    private void OnSubmit()
    {
        Confirmed = true;
        RequestClose?.Invoke(true);
    }

    private void OnSelectAllPages()
    {
        // Acts as a toggle: if every page is selected it clears them all, otherwise it selects
        // them all. It works on all of Pages, including pages hidden by the filter. With no pages,
        // All is true and the loop does nothing.
        var allSelected = Pages.All(p => p.IsSelected);
        foreach (var page in Pages)
            page.IsSelected = !allSelected;
    }

    /// <summary>
    /// Maps the toggles onto a fresh ProjectOptions. A None shape or colour leaves the matching
    /// option at its default, and flags for unchecked features stay unset.
    /// </summary>
    public ProjectOptions BuildOptions()
    {
        var options = new ProjectOptions();

        if (Walls)
        {
            options.Linear = true;
            if (WallsShapeTag != ShapeTypes.None)
                options.WallTypeShape = WallsShapeTag;
        }

        if (Painting)
        {
            options.Linear = true;
            options.DoubleWall = true;
            // The service takes one wall shape; a painting shape, when chosen, is the one sent.
            if (PaintingShapeTag != ShapeTypes.None)
                options.WallTypeShape = PaintingShapeTag;
        }

        if (IdentifyExistingWalls)
        {
            options.ExistingWall = true;
            if (ExistingWallColor != ColorTypes.None)
                options.ExistingWallColor = ExistingWallColor;
            // The mode is copied whenever this feature is on, while the colour is copied only when
            // one was chosen.
            options.ExistingWallsMode = ExistingWallsMode;
        }

        if (FootprintArea)
            options.Footprint = true;

        if (NetArea)
            options.NetArea = true;

        if (Ceilings)
        {
            options.Ceiling = true;
            if (CeilingsShapeTag != ShapeTypes.None)
                options.CeilingShape = CeilingsShapeTag;
        }

        if (WindowsEnabled)
        {
            options.Window = true;
            if (WindowsShapeTag != ShapeTypes.None)
                options.WindowTypeShape = WindowsShapeTag;
        }

        // Doors, Plumbing and Other share a single Count flag. The flag does not say which objects
        // to count; those names come separately from GetSelectedCountNames.
        if (DoorsEnabled || PlumbingEnabled || OtherEnabled)
            options.Count = true;

        return options;
    }

    /// <summary>
    /// A blank or whitespace filter shows every page. Otherwise it keeps pages whose Name contains
    /// the text, ignoring case, so "a1" matches "A101".
    /// </summary>
    private bool FilterPage(object obj) => obj is PageSelectionItem item
        && (string.IsNullOrWhiteSpace(PageFilterText)
            || item.Name.Contains(PageFilterText, StringComparison.OrdinalIgnoreCase));

    private void SelectLinear() => SelectedType = TakeoffTypeTab.Linear;
    private void SelectArea() => SelectedType = TakeoffTypeTab.Area;
    private void SelectCount() => SelectedType = TakeoffTypeTab.Count;
}
