namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Drives the AutoBookmarkLinkingOverlay control.
///
/// Lifecycle:
///   1. Show() is called right after lock acquisition, before the surface session opens.
///      The overlay renders dark backdrop + indeterminate spinner + escape hatch.
///   2. MarkComplete() is called when each page's response lands (success OR failure --
///      a failed page is also a "finished" page as far as the count is concerned, and
///      we don't want it sitting there forever). The overlay flips to the linking-complete
///      state and arms a 3-second countdown before auto-closing.
///   3. Hide() is called from CleanupOnExit on every exit path (success, cancel, error,
///      upload failure). Closes the window instantly regardless of state -- if the user
///      hit the close button during the countdown, Hide() does nothing because the window
///      already isn't displayed.
///
/// Implementations must be safe to call from any thread (the implementation marshals to
/// the WPF Dispatcher as needed).
/// </summary>
public interface IAutoBookmarkLinkingOverlay
{
    /// <summary>
    /// Shows the overlay covering the bounds of the ObvaVo main window.
    /// <paramref name="bookmarkCount"/> seeds the bookmark counter (defaults to 0 if the
    /// bookmark list is still loading). <paramref name="linkCount"/> is currently unused
    /// (the link counter was removed) -- kept in the signature for call-site stability.
    /// <paramref name="pageCount"/> seeds the page counter.
    /// <paramref name="showDurationWarning"/> toggles the "Usually no more than 90 secs for
    /// 25 pages" hint -- show on multi-page runs, hide on single-page.
    /// </summary>
    void Show(int bookmarkCount, int linkCount, int pageCount, bool showDurationWarning);

    /// <summary>Marks one page as complete on the progress overlay. Thread-safe.</summary>
    void MarkComplete();

    /// <summary>Closes the overlay immediately. Safe to call when the overlay isn't shown.</summary>
    void Hide();
}
