using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.ViewModels;
using ObvaVo.AITools.App.Views;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Runs AI takeoff on ObvaVo pages — linear, area, count, and ceiling measurements.
/// The selected pages are analyzed (multiple pages concurrently behind a cancellable progress
/// dialog), each page's result is built into a <see cref="TakeoffPlanBuilder"/>, and the plan is
/// executed once through <see cref="AITakeoffService.ExecuteTakeoffPlan"/>.
/// </summary>
public class AITakeoffCommand(
    IObvaVoService obvaVo,
    IObvaVoTransactions transactions,
    AITakeoffService takeoffService,
    INotificationService notifications,
    IPendoAnalyticsService analytics,
    ILogger<AITakeoffCommand>? logger = null) : IPluginCommand
{
    /// <summary>
    /// The GUID of the plugin's own takeoff item, used to read and write the welcome dialog's
    /// "Don't show again" flag.
    /// </summary>
    private const string PluginItemGuid = "{FF70612D-E077-4984-B194-64BA7DB8F6AF}";

    /// <summary>Takeoff-object property key holding the welcome dialog's "Don't show again" flag.</summary>
    private const string WelcomeDismissedProperty = "NewTakeoffItemWelcomeDismissed";

    private readonly ILogger<AITakeoffCommand> _logger = logger ?? NullLogger<AITakeoffCommand>.Instance;


    public string Name => "ai-takeoff";
    public string RequiredFeature => "BelveRia";
    public string DisplayName => "AI Takeoff";
    public bool ClaimsAIToolSlot => true;

    public async Task<int> ExecuteAsync(string authToken, string[] args)
    {
        var ownerWindow = obvaVo.ResolvedWindowHandle;

        // ----------------------------------------------------------------------
        // 1. Show the welcome dialog (skippable on subsequent runs via the takeoff object's properties).
        // ----------------------------------------------------------------------
        if (!IsWelcomeDismissed())
        {
            // Runs only while the stored flag is unset, or when reading it failed. A cancel here
            // ends the run with 3, the same code as cancelling the options dialog.
            var welcomeViewModel = new AITakeoffWelcomeViewModel();
            var welcomeDialog = new AITakeoffWelcomeDialog { DataContext = welcomeViewModel };
            welcomeDialog.SetOwnerFromHandle(ownerWindow);
            var welcomeResult = welcomeDialog.ShowDialog();
            if (welcomeResult != true)
            {
                _logger.LogInformation("User cancelled from welcome dialog");
                return (int)ExitCode.OperationCancelled;
            }

            // The flag is only ever set to true here. Unticking the box never clears an earlier
            // dismissal.
            if (welcomeViewModel.DontShowAgain)
                SetWelcomeDismissed(true);
        }

        // ----------------------------------------------------------------------
        // 2. Show the takeoff options dialog.
        // ----------------------------------------------------------------------
        var isMultiPageEnabled = JwtEntitlementValidator.HasFeature(authToken, "MultiPageTakeoff");
        var viewModel = new AITakeoffViewModel { IsMultiPageEnabled = isMultiPageEnabled };
        Dictionary<string, string>? projectImages = null;

        // The page list is loaded on demand when the dialog asks for it.
        viewModel.OnPagesNeeded = async () =>
        {
            // The page load runs off the UI thread so the open dialog stays responsive. When no
            // pages come back, projectImages stays null and the user is told right away.
            var pages = await Task.Run(() => obvaVo.LoadJobPages());

            if (pages.Count == 0)
            {
                notifications.ShowError("No pages found in the current ObvaVo job.");
                return;
            }

            projectImages = pages.ToImageMap();
            viewModel.LoadPages(pages.Select(p => (p.Guid, p.Name)), obvaVo.CurrentPageId);
        };

        var dialog = new AITakeoffDialog { DataContext = viewModel };
        dialog.SetOwnerFromHandle(ownerWindow);
        var dialogResult = dialog.ShowDialog();
        if (dialogResult != true)
        {
            _logger.LogInformation("User cancelled the AI Takeoff dialog");
            return (int)ExitCode.OperationCancelled;
        }

        notifications.ShowInfo("Starting Auto Takeoff…");
        // Yields so the info notification can appear before the page loading and submission that
        // follow.
        await Task.Yield();

        // ----------------------------------------------------------------------
        // 5. Load the page list when multi-page is not enabled and the dialog
        //    did not load it.
        // ----------------------------------------------------------------------
        if (!isMultiPageEnabled && projectImages is null)
        {
            var jobPages = await Task.Run(() => obvaVo.LoadJobPages());
            projectImages = jobPages.ToImageMap();
        }

        if (projectImages == null || projectImages.Count == 0)
        {
            notifications.ShowError("No pages found in the current ObvaVo job.");
            return (int)ExitCode.RequestFailed;
        }

        // Without the multi-page entitlement, only the current page is analyzed, whatever the
        // dialog shows.
        var selectedPageGuids = isMultiPageEnabled
            ? viewModel.GetSelectedPageGuids()
            : [obvaVo.CurrentPageId];

        if (selectedPageGuids.Count == 0)
        {
            notifications.ShowError("No pages were selected.");
            return (int)ExitCode.RequestFailed;
        }

        _logger.LogInformation("AI Takeoff — Linear: {LinearCount}, Area: {AreaCount}, Count: {CountTotal}, Pages: {PageCount}, SelectedGuids: [{SelectedGuids}]",
            viewModel.LinearCount, viewModel.AreaCount, viewModel.CountTotal,
            selectedPageGuids.Count, string.Join(", ", selectedPageGuids));

        // ----------------------------------------------------------------------
        // 6. Submit each page to the API.
        //    Build per-page options.
        // ----------------------------------------------------------------------
        var obvaVoJobId = obvaVo.CurrentJobId;
        var submissions = new List<PageSubmission>();
        foreach (var pageGuid in selectedPageGuids)
        {
            // A selected page with no image is skipped and not counted as a submission. It still
            // counts as a failure in the final "could not be analyzed" total, which is based on
            // the selected pages.
            if (!projectImages.TryGetValue(pageGuid, out var imagePath) || string.IsNullOrEmpty(imagePath))
            {
                _logger.LogWarning("Page {PageGuid} has no image, skipping. ProjectImages has {Count} entries: [{Keys}]",
                    pageGuid, projectImages.Count, string.Join(", ", projectImages.Keys));
                continue;
            }

            // Options are rebuilt for each page because auto-scale is decided per page and would
            // otherwise carry over between pages.
            var options = viewModel.BuildOptions();
            options.UseSseService = true;

            takeoffService.EnableAutoScaleIfNeeded(obvaVo, pageGuid, options);

            var pageIndex = obvaVo.GetPdfPageIndex(pageGuid);
            var pageRotation = obvaVo.GetPageRotation(pageGuid);
            _logger.LogInformation(
                "Submitting page {PageGuid}: imagePath={ImagePath}, pageIndex={PageIndex}, pageRotation={PageRotation}",
                pageGuid, imagePath, pageIndex, pageRotation);

            submissions.Add(new PageSubmission(pageGuid, imagePath, options, pageIndex, pageRotation));
        }

        if (submissions.Count == 0)
        {
            notifications.ShowError("No valid page images found.");
            return (int)ExitCode.RequestFailed;
        }

        IReadOnlyList<PageOutcome> outcomes;
        try
        {
            outcomes = await AnalyzePagesAsync(takeoffService, notifications, obvaVo, authToken, submissions);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("User cancelled the multi-page analysis of {PageCount} page(s)", submissions.Count);
            notifications.ShowSuccess("Auto Takeoff cancelled.");
            return (int)ExitCode.OperationCancelled;
        }

        // A failed page is skipped rather than failing the whole run. The rest still feed into
        // the build below; the first failure is kept so an all-failed run can still report why.
        var pageResults = new List<(string PageGuid, string ImagePath, int PageRotation, ProjectResult Project)>();
        Exception? firstPageError = null;
        foreach (var outcome in outcomes)
        {
            // A null Project marks a failed page. Only the first error is kept for the all-failed
            // message.
            if (outcome.Project is null)
            {
                firstPageError ??= outcome.Error;
                continue;
            }

            var page = outcome.Page;
            // A scale failure drops only that page. Its result is left out of pageResults, so no
            // items are planned for it.
            try
            {
                if (page.Options.AutoScale)
                    takeoffService.ApplyDetectedScale(obvaVo, page.PageGuid, page.ImagePath, outcome.Project);

                pageResults.Add((page.PageGuid, page.ImagePath, page.PageRotation, outcome.Project));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed applying the detected scale for page {PageGuid}", page.PageGuid);
                firstPageError ??= ex;
            }
        }

        if (pageResults.Count == 0)
        {
            notifications.ShowError(BuildAllPagesFailedMessage(firstPageError));
            return (int)ExitCode.RequestFailed;
        }

        if (pageResults.Count < submissions.Count)
            _logger.LogWarning("{FailedCount} of {TotalCount} page(s) failed analysis",
                submissions.Count - pageResults.Count, submissions.Count);

        // ----------------------------------------------------------------------
        // 7. Build the takeoff plan from the API results — section/item
        //    definitions plus the shared heights.
        // ----------------------------------------------------------------------
        notifications.ShowInfo("Building takeoff items…");
        var plan = new TakeoffPlanBuilder();

        // Every page feeds into one plan, which is executed once below. Items from all pages are
        // therefore created inside a single transaction.
        foreach (var (pageGuid, _, pageRotation, project) in pageResults)
        {
            if (viewModel.FootprintArea || viewModel.NetArea)
            {
                takeoffService.PlanAreaItems(plan, project, pageGuid,
                    pt => pt == ProcessType.AreaNetArea ? ("Area", "Net Area")
                        : pt == ProcessType.AreaFootprint ? ("Area", "Footprint")
                        : null,
                    pageRotation: pageRotation);
            }

            if (viewModel.Ceilings)
                takeoffService.PlanCeilingItems(plan, project, pageGuid, pageRotation);

            // The effective wall height, when the default height is on, is applied to the
            // Walls and Painting items.
            var areaHeight = viewModel.DefaultHeight ? viewModel.EffectiveWallHeight : (double?)null;
            if (viewModel.Walls)
            {
                takeoffService.PlanLinearItems(plan, project, pageGuid,
                    processType => processType == ProcessType.Linear ? "Linear"
                        : null,
                    viewModel.WallsShapeTag != default,
                    "Walls",
                    height: areaHeight,
                    pageRotation: pageRotation);
            }

            if (viewModel.Painting)
                takeoffService.PlanPaintingItems(plan, project, pageGuid, areaHeight, pageRotation);

            if (viewModel.WindowsEnabled)
            {
                takeoffService.PlanWindowItems(plan, project, pageGuid, viewModel.WindowsShapeTag,
                    "Windows", pageRotation);
            }

            if (viewModel.DoorsEnabled || viewModel.PlumbingEnabled || viewModel.OtherEnabled)
            {
                var selectedCountNames = viewModel.GetSelectedCountNames();
                takeoffService.PlanCountItems(obvaVo, plan, project, pageGuid,
                    selectedCountNames, pageRotation);
            }
        }

        using (transactions.Begin("AI Takeoff", "Updating the drawing, one moment please…"))
        {
            // The plan is built and executed off the UI thread, inside the open transaction.
            await Task.Run(() => takeoffService.ExecuteTakeoffPlan(obvaVo, obvaVoJobId, plan.Build()));
        }

        _logger.LogInformation("Takeoff plan executed: {ItemCount} item(s), {SectionCount} section(s) across {PageCount} page(s)",
            plan.ItemCount, plan.SectionCount, pageResults.Count);

        analytics.TrackEvent("Boost | AI Takeoff",
            new System.Collections.Generic.Dictionary<string, object>
            {
                ["pagesAnalyzed"] = pageResults.Count,
                ["pagesFailed"] = submissions.Count - pageResults.Count,
                ["itemsCreated"] = plan.ItemCount,
                ["sectionsCreated"] = plan.SectionCount
            },
            "belveria://boost/ai-takeoff");

        // Counts against the selected pages, not the submissions, so pages skipped for a missing
        // image are included. Example: 5 selected, 1 without an image, 3 analyzed gives 2 failed.
        var failedCount = selectedPageGuids.Count - pageResults.Count;
        var failureSuffix = failedCount > 0 ? $" {failedCount} page(s) could not be analyzed — see the log." : string.Empty;
        notifications.ShowSuccess($"Auto Takeoff complete: {pageResults.Count} page(s), {plan.ItemCount} item(s) created.{failureSuffix}");
        return (int)ExitCode.Success;
    }

    /// <summary>
    /// User-facing message when every page of the run failed analysis. An out-of-memory failure
    /// means the page image is too large to process, so it is named rather than surfacing the
    /// runtime message.
    /// </summary>
    internal static string BuildAllPagesFailedMessage(Exception? firstFailure) => firstFailure switch
    {
        null => "No pages were successfully analyzed.",
        OutOfMemoryException => "No pages were successfully analyzed: the page image is too large to process.",
        _ when string.IsNullOrWhiteSpace(firstFailure.Message) => "No pages were successfully analyzed.",
        _ => $"No pages were successfully analyzed: {firstFailure.Message}"
    };

    //----------------------------------------------------------------------------------

    /// <summary>
    /// Analyze every selected page. A single page runs inline behind the busy notification; multiple
    /// pages run concurrently behind a cancellable progress dialog. A cancelled run throws
    /// <see cref="OperationCanceledException"/> for the caller to handle.
    /// </summary>
    internal static async Task<IReadOnlyList<PageOutcome>> AnalyzePagesAsync(
        AITakeoffService takeoffService, INotificationService notifications, IObvaVoService obvaVo,
        string authToken, IReadOnlyList<PageSubmission> submissions)
    {
        // A single page gets no progress dialog and no cancellation token, so it cannot be
        // cancelled. That means no OperationCanceledException comes from this path.
        if (submissions.Count == 1)
        {
            notifications.ShowInfo("Analyzing 1 page(s)…");
            return await takeoffService.SubmitPagesAsync(authToken, submissions);
        }

        using var cts = new CancellationTokenSource();
        // Cancel in the view model calls cts.Cancel, which cancels the pending submissions.
        var progressViewModel = new AITakeoffProgressViewModel(submissions.Count, cts.Cancel);
        var progressDialog = new AITakeoffProgressDialog(progressViewModel);
        progressDialog.SetOwnerFromHandle(obvaVo.ResolvedWindowHandle);

        // Tracked so the Closed handler below can tell a user-driven dismiss (cancel the run)
        // apart from the programmatic Close in the finally.
        var runFinished = false;
        // Closing the window by the user counts as cancelling the run. runFinished stops the Close
        // in the finally from triggering a cancel after the work is done.
        progressDialog.Closed += (_, _) =>
        {
            if (!runFinished && progressViewModel.CancelCommand.CanExecute(null))
                progressViewModel.CancelCommand.Execute(null);
        };

        progressDialog.Show();
        // The "Starting" info notification is replaced by the progress dialog.
        notifications.Dismiss();

        try
        {
            // The Progress instance is created on the UI thread, so its callbacks are posted back
            // there for the view model to update.
            var progress = new Progress<int>(progressViewModel.ReportCompleted);
            return await takeoffService.SubmitPagesAsync(authToken, submissions, progress, cts.Token);
        }
        finally
        {
            // Set before Close so the Closed handler sees a finished run and does not cancel.
            runFinished = true;
            progressDialog.Close();
        }
    }

    /// <summary>
    /// Read the welcome dialog's "Don't show again" flag from the plugin's takeoff item.
    /// Defaults to <c>false</c> (i.e. show the dialog) when the property isn't set or the read fails.
    /// </summary>
    private bool IsWelcomeDismissed()
    {
        try
        {
            var value = obvaVo.GetItemProperty(PluginItemGuid, WelcomeDismissedProperty);
            // Matches "True" case-insensitively. Any other value, including a missing one, keeps
            // the welcome dialog showing.
            return string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any read failure counts as not dismissed, so the worst case is showing the dialog
            // again.
            return false;
        }
    }

    /// <summary>
    /// Persist the welcome dialog's "Don't show again" flag onto the plugin's takeoff item.
    /// Called only when the user checks the box. A failed write is logged and otherwise ignored.
    /// </summary>
    private void SetWelcomeDismissed(bool dismissed)
    {
        try
        {
            obvaVo.SetItemProperties(PluginItemGuid, new Dictionary<string, string>
            {
                [WelcomeDismissedProperty] = dismissed ? bool.TrueString : bool.FalseString
            });
            _logger.LogInformation("Persisted {Property} = {Value} on plugin item.", WelcomeDismissedProperty, dismissed);
        }
        catch (Exception ex)
        {
            // A failed write does not stop the takeoff. The dialog simply appears again next run.
            _logger.LogWarning(ex, "Failed to write {Property} to plugin item.", WelcomeDismissedProperty);
        }
    }

}
