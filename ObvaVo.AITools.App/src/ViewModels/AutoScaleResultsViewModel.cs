using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// ViewModel for the Auto Scale results dialog. Holds the per-page scale
/// detection results and lets the user double-check each one before any
/// scale is applied. The dialog's "OK" reads <see cref="GetSelectedResults"/>
/// and the host applies the scales.
/// </summary>
public partial class AutoScaleResultsViewModel : ObservableObject, IClosableViewModel
{
    public ObservableCollection<AutoScalePageResult> Pages { get; } = [];

    public ICollectionView PagesView { get; }

    /// <summary>
    /// Counts are computed on each read, so they only refresh in the UI when LoadResults or the
    /// IsSelected handler raises PropertyChanged.
    /// </summary>
    public int DetectedCount => Pages.Count(p => p.HasScale);
    public int SelectedCount => Pages.Count(p => p.IsSelected);
    public int TotalCount => Pages.Count;

    /// <summary>True when the user clicked OK (apply); false when cancelled.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>View subscribes; we request close with the dialog result.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>View subscribes; fires when the user selects a page in the list
    /// so the host can navigate the main canvas to that page.</summary>
    public event Action<string>? NavigateToPage;

    [ObservableProperty] private AutoScalePageResult? _selectedPage;

    partial void OnSelectedPageChanged(AutoScalePageResult? value)
    {
        // Clearing the selection does not navigate; only a real page raises NavigateToPage.
        if (value is not null)
            NavigateToPage?.Invoke(value.PageGuid);
    }

    public AutoScaleResultsViewModel()
    {
        // The default view wraps Pages itself, so later Clear and Add calls show up in PagesView
        // without rebinding.
        PagesView = CollectionViewSource.GetDefaultView(Pages);
    }

    /// <summary>Loads results and resets selection to the pages that have a scale.</summary>
    public void LoadResults(IEnumerable<AutoScalePageResult> results)
    {
        Pages.Clear();
        foreach (var r in results)
        {
            // Every load resets selection: pages without a detected scale start unticked, whatever
            // they held before.
            r.IsSelected = r.HasScale;
            // Only IsSelected changes feed SelectedCount; DetectedCount and TotalCount are
            // refreshed once after the loop.
            r.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AutoScalePageResult.IsSelected))
                    OnPropertyChanged(nameof(SelectedCount));
            };
            Pages.Add(r);
        }
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(DetectedCount));
        OnPropertyChanged(nameof(SelectedCount));
    }

    /// <summary>Selected pages that have a recommendation, ready to apply.</summary>
    public List<AutoScalePageResult> GetSelectedResults() =>
        Pages.Where(p => p.IsSelected && p.HasScale).ToList();

    [RelayCommand]
    private void Apply()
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
}
