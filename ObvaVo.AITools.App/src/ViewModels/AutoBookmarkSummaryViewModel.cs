/*
 * Confirmation dialog model that shows bookmark, link and page counts for an auto-bookmark run and
 * adds a duration warning for large jobs. Continue and NotNow set Confirmed before raising
 * RequestClose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObvaVo.AITools.App.ViewModels;

public partial class AutoBookmarkSummaryViewModel : ObservableObject, IClosableViewModel
{
    public const int DurationWarningPageThreshold = 20;

    /// <summary>
    /// Uses the same threshold as ShowDurationWarning, so any job that needs this summary also
    /// shows the warning. For example, 20 pages shows both, while 19 pages shows neither.
    /// </summary>
    public static bool ShouldShowSummary(int pageCount) => pageCount >= DurationWarningPageThreshold;

    public int BookmarkCount { get; }
    public int LinkCount { get; }
    public int PageCount { get; }
    public bool ShowDurationWarning => PageCount >= DurationWarningPageThreshold;
    public string DurationWarningSubtitle =>
        $"Your job has {PageCount} pages. ObvaVo will be unresponsive " +
        $"until linking is complete and cannot be stopped once started.";
    public string BookmarkSubtitle => $"found across {PageCount} pages";

    public bool Confirmed { get; private set; }

    public event Action<bool>? RequestClose;

    public AutoBookmarkSummaryViewModel(int bookmarkCount, int linkCount, int pageCount)
    {
        BookmarkCount = bookmarkCount;
        LinkCount = linkCount;
        PageCount = pageCount;
    }

    [RelayCommand]
    private void Continue()
    {
        Confirmed = true;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void NotNow()
    {
        Confirmed = false;
        RequestClose?.Invoke(false);
    }
}
