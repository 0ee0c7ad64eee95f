/*
 * Runs the Auto Bookmark flow from start to finish. It shows a one-time welcome dialog, lets the
 * user pick pages in a dialog, uploads the chosen page images (reusing cached file ids the file
 * service still knows), waits for virus scanning and submits the files for AI cross-link analysis.
 * It then writes section bookmarks and symbol highlighters inside one host transaction.
 * ExecuteAsync drives every step and returns an ExitCode value, and each RequestFailed return
 * follows an error notification. The static helpers clean AI-supplied names, match sheet names to
 * page guids and map a symbol's SectionLink to a bookmark path created earlier in the same run, so
 * sections must be written before symbols.
 */
using System.Collections.Concurrent;
using System.IO;
using FileService.SDK.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.ViewModels;
using ObvaVo.AITools.App.Views;
using BelveRia.SDK.Models.AutoLinking;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Auto Bookmark command.
/// Uploads page images, runs AI cross-link analysis, then creates
/// bookmarks and symbol highlighters in one ObvaVo transaction.
/// </summary>
public class AIAutoBookmarkCommand : IPluginCommand
{
    /// <summary>
    /// Host service used for every page, bookmark, highlighter and item-property call. Reads that
    /// touch it are wrapped in Task.Run so they stay off the dialog thread.
    /// </summary>
    private readonly IObvaVoService _obvaVo;
    private readonly IObvaVoTransactions _transactions;
    private readonly IFileServiceClient _fileService;
    /// <summary>
    /// Submits the AI cross-link request and waits for its finished result.
    /// </summary>
    private readonly AITakeoffService _takeoffService;
    private readonly INotificationService _notifications;
    /// <summary>
    /// Non-blocking overlay shown only while bookmarks and highlighters are written. It is always
    /// hidden in a finally block, even when the writes throw.
    /// </summary>
    private readonly IAutoBookmarkLinkingOverlay _linkingOverlay;
    private readonly IPendoAnalyticsService _analytics;
    private readonly ILogger<AIAutoBookmarkCommand> _logger;

    // How long the linking overlay keeps its completed state visible before it is hidden.
    private static readonly TimeSpan LinkingCompletedHold = TimeSpan.FromMilliseconds(800);

    // Plugin item that backs the persisted welcome-dismissal flag.
    private const string PluginItemGuid = "{92155F07-3925-446A-B66B-67435539437D}";

    // Persisted on the plugin item so the welcome dialog only shows once per install.
    private const string WelcomeDismissedProperty = "AutoBookmarkWelcomeDismissed";

    /// <summary>
    /// Passed with every analytics event this command raises: the success event, the summary-cancel
    /// event and the error event.
    /// </summary>
    private const string AnalyticsPageUrl = "belveria://boost/auto-bookmark";

    /// <summary>
    /// Each of these characters, and any control character, is replaced with '-' by
    /// CleanAiSuppliedName before a name reaches a bookmark or folder.
    /// </summary>
    private static readonly char[] ReservedFileSystemChars = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    public AIAutoBookmarkCommand(
        IObvaVoService obvaVo,
        IObvaVoTransactions transactions,
        IFileServiceClient fileService,
        AITakeoffService takeoffService,
        INotificationService notifications,
        IAutoBookmarkLinkingOverlay linkingOverlay,
        IPendoAnalyticsService analytics,
        ILogger<AIAutoBookmarkCommand>? logger = null)
    {
        _obvaVo = obvaVo;
        _transactions = transactions;
        _fileService = fileService;
        _takeoffService = takeoffService;
        _notifications = notifications;
        _linkingOverlay = linkingOverlay;
        _analytics = analytics;
        // With the null logger in place, every logging call below can run without a null check
        // when no logger is injected.
        _logger = logger ?? NullLogger<AIAutoBookmarkCommand>.Instance;
    }

    public string Name => "ai-autolink";
    public string RequiredFeature => "AutoLink";
    public string DisplayName => "Auto Bookmark";

    public bool ClaimsAIToolSlot => true;

    /// <summary>
    /// Returns an ExitCode as int: OperationCancelled when the user backs out of any of the three
    /// dialogs, RequestFailed for load, selection, upload, scan, AI or job-change failures and for
    /// any exception thrown inside the main try, and Success after the transaction finishes.
    /// </summary>
    public async Task<int> ExecuteAsync(string authToken, string[] args)
    {
        // Capture the active job at run start. If the user switches ObvaVo jobs while the
        // command is running, the bookmark/highlighter writes that follow would land in the
        // new job's items against this run's GUIDs — the guard below aborts apply in that case.
        var resolvedHandle = _obvaVo.ResolvedWindowHandle;
        // A null or blank folder here is normalized to null by ActiveJobChanged, so a run that
        // starts and ends with no job folder is not treated as a job change.
        var runJobFolder = _obvaVo.CurrentJobFolder;

        // Welcome dialog — shown once per install (flag persisted on the plugin item).
        // Cancel exits the command; "Continue" optionally sets the persisted flag.
        if (!IsWelcomeDismissed())
        {
            var welcomeVm = new AutoCountWelcomeViewModel();
            var welcomeDialog = new AutoBookmarkWelcomeDialog { DataContext = welcomeVm };
            // The window handle captured above owns every dialog in this run, so all of them
            // attach to the same host window.
            welcomeDialog.SetOwnerFromHandle(resolvedHandle);

            var welcomeResult = welcomeDialog.ShowDialog();
            // A null result (closed without choosing) counts as cancel, the same as false.
            if (welcomeResult != true)
            {
                _logger.LogInformation("User cancelled from welcome dialog");
                return (int)ExitCode.OperationCancelled;
            }

            if (welcomeVm.DontShowAgain)
            {
                // The flag is written only when the box is ticked. If the write fails,
                // SetWelcomeDismissed just logs it, and the dialog appears again on the next run.
                SetWelcomeDismissed(true);
            }
        }

        // IsLoading stays true while pages load in the background. The modeless dialog is already
        // visible at that point and gets its list later through LoadPages.
        var autoBookmarkVm = new AutoBookmarkViewModel { IsLoading = true };

        var pageDialog = new AutoBookmarkDialog { DataContext = autoBookmarkVm };
        pageDialog.SetOwnerFromHandle(resolvedHandle);

        var dialogTcs = new TaskCompletionSource<bool?>();
        // The dialog is modeless, so its Closed event becomes an awaitable result. TrySetResult
        // makes a second close harmless, and Close() on the error paths below also completes this
        // source, although nothing then awaits it.
        pageDialog.Closed += (_, _) => dialogTcs.TrySetResult(autoBookmarkVm.Confirmed);

        pageDialog.Show();

        // Load pages on background thread — COM must not run on WPF dispatcher
        List<PageEntry> allPages;
        try
        {
            allPages = await Task.Run(() => _obvaVo.LoadJobPages());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load pages");
            pageDialog.Close();
            _notifications.ShowError("Failed to load pages from ObvaVo.");
            // Load errors return right away and do not reach the outer catch, so no error
            // analytics event is sent for them.
            return (int)ExitCode.RequestFailed;
        }

        if (allPages.Count == 0)
        {
            pageDialog.Close();
            _notifications.ShowError("No pages found in the current ObvaVo job.");
            return (int)ExitCode.RequestFailed;
        }

        // Any count that reaches this check is at least 1, so this rejects a single-page job and
        // gives it its own message.
        if (allPages.Count < 2)
        {
            pageDialog.Close();
            _notifications.ShowError("Auto Bookmark requires at least 2 pages in the current job.");
            return (int)ExitCode.RequestFailed;
        }

        _logger.LogInformation("Found {PageCount} pages for Auto Bookmark", allPages.Count);

        // Build lookup maps from the single snapshot — avoids redundant COM round-trips
        var projectImages = allPages.ToImageMap();
        var pages = allPages.Select(p => (p.Guid, p.Name)).ToList();
        // Case-insensitive so that page guids coming back from AI results and from the host in
        // different letter case still find their display name.
        var pageNamesByGuid = allPages.ToDictionary(p => p.Guid, p => p.Name, StringComparer.OrdinalIgnoreCase);

        autoBookmarkVm.LoadPages(pages);
        autoBookmarkVm.IsLoading = false;

        // Waits until the user closes the page dialog. The result is the view model's Confirmed
        // value at the moment of closing.
        var dialogResult = await dialogTcs.Task;
        if (dialogResult != true)
        {
            _logger.LogInformation("User cancelled Auto Bookmark dialog");
            return (int)ExitCode.OperationCancelled;
        }

        var selectedPageGuids = autoBookmarkVm.GetSelectedPageGuids();
        // The selection is checked again after the dialog, because a job with 2 or more pages can
        // still be confirmed with fewer than 2 pages ticked.
        if (selectedPageGuids.Count < 2)
        {
            _notifications.ShowError("Auto Bookmark requires at least 2 selected pages.");
            return (int)ExitCode.RequestFailed;
        }

        _logger.LogInformation("Selected {Count} pages for Auto Bookmark", selectedPageGuids.Count);

        // Filter pages to only what was selected — only these get uploaded/linked
        var selectedImages = projectImages
            .Where(kvp => selectedPageGuids.Contains(kvp.Key))
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        try
        {
            // The token is set before any file-service call in this run: cache verification,
            // upload and scan waiting all rely on it.
            _fileService.SetBearerToken(authToken);

            _notifications.ShowInfo("Uploading page images…");

            // Maps page guid to file-service id for every page that will be sent to the AI,
            // whether the file was cached or newly uploaded.
            var pageFsMap = new Dictionary<string, string>();
            var newlyUploadedFileIds = new List<string>();

            // Filled only for pages where GetPlacementDims returns a value. Symbol placement later
            // falls back to the AI-reported image size for the other pages.
            var pageGuidToPlacementDims = new Dictionary<string, (int Width, int Height)>();

            // Phase 1 — sequential setup (thread-safe: uses cache files and in-memory dicts only)
            var phase1 = new List<PagePhase1>();
            foreach (var (pageGuid, imagePath) in selectedImages)
            {
                // A page with no image path, or one whose file is gone from disk, is left out of
                // every later phase. This can drop the usable count below 2, which is checked
                // after uploads.
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                {
                    _logger.LogWarning("Page {PageGuid} has no image or file missing, skipping", pageGuid);
                    continue;
                }

                var pageIndex = _obvaVo.GetPdfPageIndex(pageGuid);
                var placementDims = PageImageConverter.GetPlacementDims(pageGuid, imagePath, pageIndex, _obvaVo,
                    msg => _logger.LogInformation("DIAG {Message}", msg));
                if (placementDims.HasValue) pageGuidToPlacementDims[pageGuid] = placementDims.Value;

                var (cachedFileId, cachedDims) = PageImageConverter.CheckCache(pageGuid, imagePath, pageIndex, _obvaVo);
                _logger.LogInformation("DIAG CheckCache pageGuid={PageGuid} file={File} idx={Idx} | uploadDims={UD} | cachedFileId={FID}",
                    pageGuid, Path.GetFileName(imagePath), pageIndex,
                    cachedDims.HasValue ? $"{cachedDims.Value.width}x{cachedDims.Value.height}" : "null",
                    cachedFileId ?? "none");
                // Cached id and dims are carried forward so that phase 2 can decide between reuse
                // and re-upload without calling the host again.
                phase1.Add(new PagePhase1(pageGuid, imagePath, pageIndex, cachedFileId, cachedDims));
            }

            // Phase 2 — parallel rendering + uploading, capped at 3 concurrent operations
            var uploadResults = new ConcurrentBag<PageUploadResult>();
            // Only render-and-upload holds a slot. Cached-file checks run before WaitAsync, so any
            // number of them can be in flight together.
            using var renderSemaphore = new SemaphoreSlim(3);

            // Shared across the parallel tasks and advanced only with Interlocked.Increment. Tasks
            // finish in any order, so with 5 pages the progress text reaches 1/5 through 5/5 in
            // completion order.
            var pagesPrepared = 0;
            _notifications.ShowInfo(ProgressMessage.Format("Uploading page images…", 0, phase1.Count));

            await Task.WhenAll(phase1.Select(async p =>
            {
                // Cached file — verify it still exists in FileService before reusing
                if (p.CachedFileId != null)
                {
                    try
                    {
                        var details = await _fileService.GetFileDetailsAsync(p.CachedFileId);
                        // A null details result falls through to a fresh upload, just like the
                        // exception path below.
                        if (details != null)
                        {
                            uploadResults.Add(new PageUploadResult(p.PageGuid, p.ImagePath, p.CachedFileId, IsNew: false));
                            _logger.LogInformation("Page {PageGuid} using cached file: {FileId}", p.PageGuid, p.CachedFileId);
                            _notifications.ShowInfo(ProgressMessage.Format(
                                "Uploading page images…", Interlocked.Increment(ref pagesPrepared), phase1.Count));
                            return;
                        }
                    }
                    catch
                    {
                        _logger.LogWarning("Cached file {FileId} no longer exists, re-uploading page {PageGuid}", p.CachedFileId, p.PageGuid);
                    }
                }

                // Upload (cached file missing or no cache) — render and upload under the semaphore
                await renderSemaphore.WaitAsync();
                try
                {
                    // Rendering runs on the thread pool. Cached dims from phase 1 are passed
                    // along, presumably to keep the JPEG consistent with the cache entry.
                    var jpegPath = await Task.Run(() =>
                        PageImageConverter.GetJpegPath(p.ImagePath, p.PageIndex, p.Dims));
                    // An upload exception escapes Task.WhenAll and ends the run through the outer
                    // catch with RequestFailed. Semaphore slots are still released by the finally
                    // block.
                    var fileId = await _fileService.UploadFileAsync(jpegPath);
                    uploadResults.Add(new PageUploadResult(p.PageGuid, p.ImagePath, fileId, IsNew: true));
                    _logger.LogInformation("Page {PageGuid} uploaded: {FileId}", p.PageGuid, fileId);
                    _notifications.ShowInfo(ProgressMessage.Format(
                        "Uploading page images…", Interlocked.Increment(ref pagesPrepared), phase1.Count));
                }
                finally
                {
                    renderSemaphore.Release();
                }
            }));

            // Phase 3 — sequential post-processing (persists new file ids)
            foreach (var r in uploadResults)
            {
                pageFsMap[r.PageGuid] = r.FileId;
                if (r.IsNew)
                {
                    newlyUploadedFileIds.Add(r.FileId);
                    PageImageConverter.PersistFileId(r.PageGuid, r.FileId, r.ImagePath, _obvaVo);
                }
            }

            // Counts pages that actually have a file id. Example: 3 selected pages with one
            // missing image file leave 2, and the run continues.
            if (pageFsMap.Count < 2)
            {
                _notifications.ShowError("Auto Bookmark requires at least 2 valid page images.");
                return (int)ExitCode.RequestFailed;
            }

            if (newlyUploadedFileIds.Count > 0)
            {
                var filesScanned = 0;
                foreach (var fid in newlyUploadedFileIds)
                {
                    _notifications.ShowInfo(ProgressMessage.Format(
                        "Waiting for file scanning…", filesScanned++, newlyUploadedFileIds.Count));
                    // Files are awaited one at a time. The first file that fails scanning ends the
                    // run, and later files are not checked.
                    var isClean = await _fileService.WaitForCleanAsync(fid);
                    if (!isClean)
                    {
                        _notifications.ShowError($"File {fid} failed virus scanning.");
                        // Cached files are not waited on here. Only ids uploaded in this run go
                        // through scanning.
                        return (int)ExitCode.RequestFailed;
                    }
                }
                _logger.LogInformation("All {Count} newly uploaded page files passed scanning", newlyUploadedFileIds.Count);
            }

            // Submit to AI
            _notifications.ShowInfo(pageFsMap.Count > 1
                ? $"Detecting cross-references across {pageFsMap.Count} pages…"
                : "Detecting cross-references…");

            // Both SheetName and SheetNumber carry the host page name, so a symbol's PageLink is
            // later matched against page names by ResolvePageGuidBySheetNumber.
            var filesInput = new List<AutoLinkingFileInfo>();
            var fileIdToPageGuid = new Dictionary<string, string>();
            foreach (var (pageGuid, fileId) in pageFsMap)
            {
                var sheetDisplay = pageNamesByGuid.TryGetValue(pageGuid, out var n) ? n : pageGuid;
                filesInput.Add(new AutoLinkingFileInfo
                {
                    Id = Guid.Parse(fileId),
                    SheetName = sheetDisplay,
                    SheetNumber = sheetDisplay
                });
                // This reverse map lets each result entry, which is keyed by file id, be traced
                // back to its ObvaVo page. Entries with an unknown file id get a null page guid
                // and are skipped at apply time.
                fileIdToPageGuid[fileId] = pageGuid;
            }

            var result = await _takeoffService.SubmitAutoLinkAndAwaitAsync(authToken, Guid.NewGuid(), filesInput);
            // Clears the progress notification before any result, error or partial notice is
            // shown.
            _notifications.Dismiss();

            // Build result items
            var resultItems = new List<AutoBookmarkResultItem>();
            string? partialFailureMessage = null;

            // FAILED ends the run before anything is written. PARTIAL still applies the
            // sections and symbols that came back and only shows a notice.
            if (result.Status == AutoLinkingProjectStatus.FAILED)
            {
                _notifications.ShowError($"Auto Bookmark failed: {result.Message}");
                return (int)ExitCode.RequestFailed;
            }

            if (result.Status == AutoLinkingProjectStatus.PARTIAL)
            {
                partialFailureMessage = $"Some pages could not be processed: {result.Message}";
            }

            if (result.Sections != null)
            {
                foreach (var fileSections in result.Sections)
                {
                    var sourcePageGuid = fileIdToPageGuid.GetValueOrDefault(fileSections.FileId);
                    // Falls back to the file name the AI reported when the file id does not map to
                    // a selected page.
                    var pageName = sourcePageGuid != null && pageNamesByGuid.TryGetValue(sourcePageGuid, out var pn) ? pn : fileSections.Filename;
                    foreach (var section in fileSections.Sections)
                    {
                        resultItems.Add(new AutoBookmarkResultItem
                        {
                            PageFileId = fileSections.FileId,
                            PageName = pageName,
                            SourcePageGuid = sourcePageGuid ?? string.Empty,
                            ItemType = "Section",
                            Name = BuildSectionDisplayName(section.SectionNumber, section.SectionName),
                            Section = section,
                            ImageWidth = fileSections.ImageWidth,
                            ImageHeight = fileSections.ImageHeight
                        });
                    }
                }
            }

            if (result.Symbols != null)
            {
                foreach (var fileSymbols in result.Symbols)
                {
                    var sourcePageGuid = fileIdToPageGuid.GetValueOrDefault(fileSymbols.FileId);
                    var pageName = sourcePageGuid != null && pageNamesByGuid.TryGetValue(sourcePageGuid, out var pn) ? pn : fileSymbols.Filename;
                    foreach (var symbol in fileSymbols.Symbols)
                    {
                        // Symbols with no SectionLink have nothing to link to, so they never
                        // become result items, and they are also left out of the symbol count and
                        // the summary.
                        if (string.IsNullOrEmpty(symbol.SectionLink)) continue;

                        // Symbol-side validity is decided by whether PageLink resolves to a sheet in the current job
                        var (resolvedGuid, pageLinkUnresolved) = ResolvePageGuidBySheetNumber(symbol.PageLink, pages);
                        // Hide section title when the PageLink names no sheet in the current job
                        var linkedSectionName = pageLinkUnresolved
                            ? null
                            : ResolveSectionName(result, fileIdToPageGuid, !string.IsNullOrEmpty(resolvedGuid) ? resolvedGuid : sourcePageGuid, symbol.SectionLink);

                        resultItems.Add(new AutoBookmarkResultItem
                        {
                            PageFileId = fileSymbols.FileId,
                            PageName = pageName,
                            SourcePageGuid = sourcePageGuid ?? string.Empty,
                            ItemType = "Symbol",
                            Name = symbol.Id,
                            LinkedTo = linkedSectionName ?? symbol.SectionLink,
                            PageLink = !string.IsNullOrEmpty(symbol.PageLink) ? symbol.PageLink : "—",
                            TargetPageGuid = resolvedGuid,
                            TargetPageLinkUnresolved = pageLinkUnresolved,
                            Symbol = symbol,
                            ImageWidth = fileSymbols.ImageWidth,
                            ImageHeight = fileSymbols.ImageHeight
                        });
                    }
                }
            }

            // A response with only link-less symbols also ends here, because those symbols were
            // dropped above.
            if (resultItems.Count == 0)
            {
                _notifications.ShowError("Auto Bookmark did not detect any sections or symbols.");
                return (int)ExitCode.RequestFailed;
            }

            if (!string.IsNullOrEmpty(partialFailureMessage))
            {
                _logger.LogWarning("Auto Bookmark partial failure: {Message}", partialFailureMessage);
                // The partial notice is shown only after at least one item was found, and the run
                // then goes on to apply what came back.
                _notifications.ShowInfo(partialFailureMessage);
            }

            // Analytics counts — computed before the summary dialog opens
            var sectionsFound = resultItems.Count(i => i.ItemType == "Section");
            var symbolsFound = resultItems.Count(i => i.ItemType == "Symbol");
            var pagesSelected = selectedPageGuids.Count;
            // Computed from the same threshold the summary gate uses, and passed to the overlay
            // when it is shown.
            var suppressedCallout = pagesSelected >= AutoBookmarkSummaryViewModel.DurationWarningPageThreshold;

            // Page-count gate — for small batches go straight to the overlay/apply
            // step so users don't have to OK a summary for a 1–19 page run.
            if (AutoBookmarkSummaryViewModel.ShouldShowSummary(pagesSelected))
            {
                var summaryVm = new AutoBookmarkSummaryViewModel(sectionsFound, symbolsFound, pagesSelected);
                var summaryDialog = new AutoBookmarkSummaryDialog { DataContext = summaryVm };
                summaryDialog.SetOwnerFromHandle(resolvedHandle);

                // Cancelling here returns before the job check and before any write, so the host
                // job is left untouched.
                if (summaryDialog.ShowDialog() != true)
                {
                    _logger.LogInformation("User declined to continue from Auto Bookmark summary dialog");
                    _analytics.TrackEvent("Boost | Auto Bookmark Cancelled", new Dictionary<string, object>
                    {
                        ["pagesSelected"] = pagesSelected,
                        ["sectionsFound"] = sectionsFound,
                        ["symbolsFound"] = symbolsFound,
                        ["stage"] = "summary"
                    }, AnalyticsPageUrl);
                    return (int)ExitCode.OperationCancelled;
                }
            }
            else
            {
                // This log line describes the skip case as a selection below
                // DurationWarningPageThreshold.
                _logger.LogInformation(
                    "Auto Bookmark: skipping summary dialog ({Pages} pages < {Threshold})",
                    pagesSelected, AutoBookmarkSummaryViewModel.DurationWarningPageThreshold);
            }

            // If the user switched jobs during model eval, every write below would address
            // this job's items by GUIDs from the run cached at start — silent corruption.
            if (ActiveJobChanged(runJobFolder, _obvaVo.CurrentJobFolder))
            {
                _logger.LogWarning(
                    "Auto Bookmark aborted: active job changed from '{RunJobFolder}' to '{CurrentJobFolder}' while processing",
                    runJobFolder, _obvaVo.CurrentJobFolder);
                _notifications.ShowError(
                    "The active ObvaVo job changed while Auto Bookmark was running. " +
                    "No bookmarks were created — switch back to the original job and run Auto Bookmark again.");
                return (int)ExitCode.RequestFailed;
            }

            // Show non-blocking linking overlay while bookmarks/highlighters are written
            _linkingOverlay.Show(sectionsFound, symbolsFound, pagesSelected, suppressedCallout);
            // Counts created bookmarks plus created highlighters. Bookmarks that already existed
            // are counted in skippedCount instead.
            var appliedCount = 0;
            var skippedCount = 0;
            try
            {
            // Every bookmark, cleanup and highlighter write below belongs to this single
            // transaction, which is disposed before the overlay is hidden.
            using (_transactions.Begin("Auto Bookmark"))
            {
                var sections = resultItems.Where(i => i.Section != null).ToList();
                var symbols = resultItems.Where(i => i.Symbol != null).ToList();
                // An empty or whitespace folder name passes through CleanAiSuppliedName unchanged
                // (as the empty string), and that empty value goes to CreateBookmark.
                var folderName = CleanAiSuppliedName(autoBookmarkVm.FolderName?.Trim() ?? string.Empty);

                // sectionId -> full path; populate while creating bookmarks
                var sectionBookmarkPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Index for SectionLink resolution when the AI symbol's PageLink couldn't be resolved to a sheet in the current job
                var sectionPathsByLocalId = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                var delphiColor = autoBookmarkVm.GetDelphiColor();
                var transparency = autoBookmarkVm.Transparency;
                var shape = autoBookmarkVm.SelectedShape.ToString();
                // View-model values are read here, before Task.Run, so that the worker thread
                // never touches the view model.
                var shapeSize = autoBookmarkVm.GetShapeSize();

                // Host calls for the whole write phase run on one thread-pool task. The closures
                // write to the two path maps declared above.
                await Task.Run(() =>
                {
                    // Refresh bookmark index inside the transaction
                    var existingBookmarks = _obvaVo.LoadExistingBookmarks();

                    // Clean up any highlighters left behind by a prior run whose bookmark was later deleted.
                    var orphansRemoved = _obvaVo.CleanupOrphanedHighlighters(selectedPageGuids, existingBookmarks);
                    if (orphansRemoved > 0)
                    {
                        _logger.LogInformation(
                            "Removed {Count} orphaned AutoLink highlighter(s) with no matching bookmark on selected pages",
                            orphansRemoved);
                    }

                    // Every section, new or existing, is registered in both maps, so its symbols
                    // can find it by page or by unique id.
                    void RegisterSectionPath(string sourcePageGuid, string sectionId, string bookmarkFullPath)
                    {
                        sectionBookmarkPaths[PageScopedKey.Compose(sourcePageGuid, sectionId)] = bookmarkFullPath;
                        if (!sectionPathsByLocalId.TryGetValue(sectionId, out var bucket))
                        {
                            bucket = [];
                            sectionPathsByLocalId[sectionId] = bucket;
                        }
                        bucket.Add(bookmarkFullPath);
                    }

                    foreach (var sectionItem in sections)
                    {
                        var section = sectionItem.Section!;
                        var bookmarkName = BuildSectionDisplayName(section.SectionNumber, section.SectionName);

                        if (string.IsNullOrEmpty(sectionItem.SourcePageGuid))
                            continue;

                        // Matches the exact display name first, then numbered suffixes. A rerun
                        // therefore reuses "A1 Plan (2)" instead of creating another copy.
                        if (TryResolveExistingBookmark(existingBookmarks, sectionItem.SourcePageGuid, bookmarkName, out var existing))
                        {
                            // Bookmark already exists — drop the highlighters a previous run attached to it
                            var (existingGuid, bookmarkFullPath) = existing;

                            // Clearing the old highlighters before new ones are attached keeps a
                            // rerun from stacking duplicate highlighters on the same bookmark.
                            var removed = _obvaVo.CleanupBookmarkHighlighters(existingGuid);
                            if (removed > 0)
                            {
                                _logger.LogInformation(
                                    "Removed {Count} previous highlighter(s) from bookmark '{SectionName}'",
                                    removed, bookmarkName);
                            }

                            RegisterSectionPath(sectionItem.SourcePageGuid, section.Id, bookmarkFullPath);
                            _logger.LogInformation("Bookmark '{SectionName}' already exists (GUID={Guid}), skipping creation", bookmarkName, existingGuid);
                            skippedCount++;
                            continue;
                        }

                        var (bookmarkGuid, bookmarkPath) = _obvaVo.CreateBookmark(
                            sectionItem.SourcePageGuid,
                            bookmarkName,
                            section.Coordinates.X1, section.Coordinates.Y1,
                            section.Coordinates.X2, section.Coordinates.Y2,
                            sectionItem.ImageWidth, sectionItem.ImageHeight,
                            folderName);

                        RegisterSectionPath(sectionItem.SourcePageGuid, section.Id, bookmarkPath);
                        // Recording the new bookmark in the index means that a later section with
                        // the same display name on the same page resolves to it. That section
                        // reuses this bookmark and is counted as skipped.
                        existingBookmarks[PageScopedKey.Compose(sectionItem.SourcePageGuid, bookmarkName)] = (bookmarkGuid, bookmarkPath);
                        _logger.LogInformation(
                            "Section '{SectionName}' normalized: X1={X1}, Y1={Y1}, X2={X2}, Y2={Y2} | API ImageSize={AW}x{AH}",
                            bookmarkName,
                            section.Coordinates.X1, section.Coordinates.Y1,
                            section.Coordinates.X2, section.Coordinates.Y2,
                            sectionItem.ImageWidth, sectionItem.ImageHeight);
                        _logger.LogInformation("Created bookmark '{SectionName}' on page '{PageName}' (GUID={BookmarkGuid}, Path={Path})",
                            bookmarkName, sectionItem.PageName, bookmarkGuid, bookmarkPath);
                        appliedCount++;
                    }

                    // Create symbol highlighters after sections so bookmark links resolve correctly
                    _obvaVo.SetDefaultMarkupColor(delphiColor);
                    try
                    {
                        foreach (var symbolItem in symbols)
                        {
                            var symbol = symbolItem.Symbol!;

                            if (string.IsNullOrEmpty(symbolItem.SourcePageGuid))
                                continue;

                            // No match, or a section id registered on more than one page with no
                            // page to narrow it, leaves the symbol out without stopping the loop.
                            if (!TryResolveSectionBookmarkPath(
                                    sectionBookmarkPaths, sectionPathsByLocalId,
                                    symbolItem.TargetPageGuid, symbolItem.SourcePageGuid,
                                    symbol.SectionLink, out var bookmarkPath))
                            {
                                _logger.LogWarning("Symbol {SymbolId} references section '{SectionLink}' which has no unambiguous bookmark, skipping",
                                    symbol.Id, symbol.SectionLink);
                                continue;
                            }

                            var placementDims = pageGuidToPlacementDims.GetValueOrDefault(symbolItem.SourcePageGuid);
                            // A missing page gives the default (0, 0) tuple, so both sizes fall
                            // back to the AI image size. Example: placement 2550x3300 is used when
                            // present; otherwise the API's width and height are used.
                            var imageWidth = placementDims.Width > 0 ? placementDims.Width : symbolItem.ImageWidth;
                            var imageHeight = placementDims.Height > 0 ? placementDims.Height : symbolItem.ImageHeight;

                            var highlightId = _obvaVo.CreateSymbolHighlighter(
                                symbolItem.SourcePageGuid,
                                symbol.Coordinates.X, symbol.Coordinates.Y,
                                imageWidth, imageHeight,
                                bookmarkPath,
                                delphiColor, transparency, shape, shapeSize);

                            _logger.LogInformation(
                                "Created highlighter for symbol {SymbolId} normalized=({NX},{NY}) on page '{PageName}' (placement dims {FW}x{FH} / API image {AW}x{AH}) -> bookmark '{BookmarkPath}' (GUID={Guid})",
                                symbol.Id, symbol.Coordinates.X, symbol.Coordinates.Y,
                                symbolItem.PageName, imageWidth, imageHeight,
                                symbolItem.ImageWidth, symbolItem.ImageHeight, bookmarkPath, highlightId);
                            appliedCount++;
                        }
                    }
                    finally
                    {
                        _obvaVo.RestoreDefaultMarkupColor();
                    }
                });

                // Decoration complete — hand the overlay over to its completed state
                // and give the user a beat to register that the run is finished
                // before the overlay is hidden.
                _linkingOverlay.MarkComplete();
                // Runs inside the transaction's using block, so the transaction ends only after
                // the hold, and the overlay is hidden after that.
                await Task.Delay(LinkingCompletedHold);
            }
            }
            finally
            {
                _linkingOverlay.Hide();
            }

            // Analytics event
            _analytics.TrackEvent("Boost | Auto Bookmark", new Dictionary<string, object>
            {
                ["pagesSelected"] = selectedPageGuids.Count,
                ["sectionsFound"] = resultItems.Count(i => i.ItemType == "Section"),
                ["symbolsFound"] = resultItems.Count(i => i.ItemType == "Symbol"),
                ["linksApplied"] = appliedCount,
                ["skipped"] = skippedCount
            }, AnalyticsPageUrl);

            var resultMessage = $"Auto Bookmark complete: {appliedCount} links applied";
            // Example: 4 new bookmarks, 10 highlighters and 2 reused bookmarks give "14 links
            // applied (2 existing bookmarks skipped)".
            if (skippedCount > 0) resultMessage += $" ({skippedCount} existing bookmarks skipped)";

            _logger.LogInformation(resultMessage);
            _notifications.ShowSuccess(resultMessage);
            return (int)ExitCode.Success;
        }
        catch (Exception ex)
        {
            // Catches any exception from the upload through the apply steps, including those
            // thrown on worker threads and awaited here. Early returns inside the try do not reach
            // this handler.
            _logger.LogError(ex, "Auto Bookmark failed");
            _analytics.TrackEvent("Boost | Auto Bookmark Error", new Dictionary<string, object>
            {
                ["errorMessage"] = ex.Message
            }, AnalyticsPageUrl);
            _notifications.ShowError($"Auto Bookmark failed: {ex.Message}");
            return (int)ExitCode.RequestFailed;
        }
    }

    /// <summary>
    /// Returns true only for the stored text "True" in any letter case. A missing value, any other
    /// text, or a read error all show the dialog.
    /// </summary>
    private bool IsWelcomeDismissed()
    {
        try
        {
            var value = _obvaVo.GetItemProperty(PluginItemGuid, WelcomeDismissedProperty);
            return string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // If we can't read the property for any reason, err on the side of showing the dialog.
            return false;
        }
    }

    /// <summary>
    /// Stores the flag as the text "True" or "False" to match the comparison in IsWelcomeDismissed.
    /// A write error is logged and not rethrown, so the command keeps running.
    /// </summary>
    private void SetWelcomeDismissed(bool dismissed)
    {
        try
        {
            _obvaVo.SetItemProperties(
                PluginItemGuid,
                new Dictionary<string, string> { [WelcomeDismissedProperty] = dismissed ? "True" : "False" });
            _logger.LogInformation(
                "Persisted {Property} = {Value} on plugin item.",
                WelcomeDismissedProperty, dismissed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write {Property} to plugin item.", WelcomeDismissedProperty);
        }
    }

    /// Work item carrying everything needed for upload + AI analysis of one selected page.
    /// Created sequentially (thread-safe: reads cache files and in-memory dicts only).
    private sealed record PagePhase1(string PageGuid, string ImagePath, int PageIndex,
        string? CachedFileId, (int Width, int Height)? Dims);

    /// Result returned by a parallel upload task — registered into shared dicts after WhenAll.
    private sealed record PageUploadResult(string PageGuid, string ImagePath, string FileId, bool IsNew);

    /// Probe the existing-bookmark index for a bookmark on the same page whose name matches the
    /// AI-assigned section name, either exactly or with a numbered suffix " (2)" through " (50)".
    internal static bool TryResolveExistingBookmark(
        IReadOnlyDictionary<string, (string Guid, string Path)> existingBookmarks,
        string sourcePageGuid,
        string sectionName,
        out (string Guid, string Path) existing)
    {
        if (existingBookmarks.TryGetValue(PageScopedKey.Compose(sourcePageGuid, sectionName), out existing))
            return true;

        for (int i = 2; i <= 50; i++)
        {
            if (existingBookmarks.TryGetValue(PageScopedKey.Compose(sourcePageGuid, $"{sectionName} ({i})"), out existing))
                return true;
        }

        existing = default;
        return false;
    }

    /// Resolve a symbol's SectionLink into a bookmark path. When the target page is known only that page is searched.
    /// Otherwise falls back to a symbol-source-page match, and finally to a unique-local-id match across pages.
    internal static bool TryResolveSectionBookmarkPath(
        IReadOnlyDictionary<string, string> sectionBookmarkPaths,
        IReadOnlyDictionary<string, List<string>> sectionPathsByLocalId,
        string? targetPageGuid,
        string symbolSourcePageGuid,
        string? sectionLink,
        out string bookmarkPath)
    {
        // A known target page is final: when it has no such section, the method returns false and
        // does not fall back.
        if (!string.IsNullOrEmpty(targetPageGuid))
            return sectionBookmarkPaths.TryGetValue(PageScopedKey.Compose(targetPageGuid, sectionLink), out bookmarkPath!);

        if (sectionBookmarkPaths.TryGetValue(PageScopedKey.Compose(symbolSourcePageGuid, sectionLink), out bookmarkPath!))
            return true;

        // Reached only when the target is unknown. Example: section id "S3" registered on two
        // pages has two candidates, so it is treated as ambiguous and the method returns false.
        if (!string.IsNullOrEmpty(sectionLink) && sectionPathsByLocalId.TryGetValue(sectionLink, out var candidates) && candidates.Count == 1)
        {
            bookmarkPath = candidates[0];
            return true;
        }

        bookmarkPath = string.Empty;
        return false;
    }

    /// True when the active ObvaVo job folder differs from the folder captured at command start.
    internal static bool ActiveJobChanged(string? runJobFolder, string? currentJobFolder)
        => !string.Equals(
            NormalizeJobFolder(runJobFolder),
            NormalizeJobFolder(currentJobFolder),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank values become null, so null, empty and whitespace folders all compare equal.
    /// </summary>
    private static string? NormalizeJobFolder(string? jobFolder)
        => string.IsNullOrWhiteSpace(jobFolder) ? null : jobFolder.TrimEnd('\\', '/');

    /// <summary>
    /// Null returns the empty string, and a whitespace-only name is returned as given. Any other
    /// name is decoded, cleaned and trimmed, and "Bookmark" is used if nothing remains.
    /// </summary>
    internal static string CleanAiSuppliedName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return name ?? string.Empty;

        // HTML entities are decoded first, so an encoded reserved character such as &lt; is also
        // replaced: "A&lt;B" becomes "A-B".
        var decoded = System.Net.WebUtility.HtmlDecode(name);
        var chars = decoded.Select(c => ReservedFileSystemChars.Contains(c) || char.IsControl(c) ? '-' : c).ToArray();
        var cleaned = new string(chars).Trim();
        // Example: "&#32;" decodes to a single space, trims to empty, and becomes "Bookmark".
        return cleaned.Length > 0 ? cleaned : "Bookmark";
    }

    /// <summary>
    /// Both parts are trimmed first. Example: " 3.1 " and "Floor Plan" give "3.1 Floor Plan". Only
    /// a name gives the name, only a number gives the number, and neither gives the empty string.
    /// </summary>
    internal static string BuildSectionDisplayName(string? sectionNumber, string? sectionName)
    {
        var num = sectionNumber?.Trim();
        var name = sectionName?.Trim();

        var combined = !string.IsNullOrEmpty(num) && !string.IsNullOrEmpty(name)
            ? $"{num} {name}"
            : !string.IsNullOrEmpty(name) ? name : num;

        return CleanAiSuppliedName(combined);
    }

    /// <summary>
    /// Page names are compared case-insensitively, and the first matching page in list order wins
    /// when several share a name.
    /// </summary>
    internal static (string? Guid, bool PageLinkUnresolved) ResolvePageGuidBySheetNumber(
        string? sheetNumber,
        List<(string Guid, string Name)> allPages)
    {
        if (string.IsNullOrEmpty(sheetNumber))
            return (null, false);

        foreach (var (guid, name) in allPages)
        {
            if (string.Equals(name, sheetNumber, StringComparison.OrdinalIgnoreCase))
                return (guid, false);
        }

        return (null, true);
    }

    /// <summary>
    /// Searches only the result files that map to targetPageGuid. On the first section whose id
    /// equals sectionLink it returns SectionName, or SectionNumber when the name is empty; with no
    /// match it returns null.
    /// </summary>
    private static string? ResolveSectionName(
        AutoLinkingResultResponse result,
        IReadOnlyDictionary<string, string> fileIdToPageGuid,
        string? targetPageGuid,
        string sectionLink)
    {
        if (string.IsNullOrEmpty(sectionLink) || result.Sections == null)
            return null;

        foreach (var fileSections in result.Sections)
        {
            var pageGuid = fileIdToPageGuid.GetValueOrDefault(fileSections.FileId);
            if (!string.Equals(pageGuid, targetPageGuid, StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var section in fileSections.Sections)
            {
                if (string.Equals(section.Id, sectionLink, StringComparison.OrdinalIgnoreCase))
                    return !string.IsNullOrEmpty(section.SectionName) ? section.SectionName : section.SectionNumber;
            }
        }

        return null;
    }
}
