using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.ViewModels;
using ObvaVo.AITools.App.Views;
using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Detects the drawing scale of the pages the user picks and writes the ones the user keeps onto
/// those pages. Nothing is written before the results dialog is confirmed, so a misread scale can
/// be unticked first.
/// </summary>
public class AIAutoScaleCommand(
    IObvaVoService obvaVo,
    AITakeoffService takeoffService,
    INotificationService notifications,
    IPendoAnalyticsService analytics,
    ILogger<AIAutoScaleCommand>? logger = null) : IPluginCommand
{
    private readonly ILogger<AIAutoScaleCommand> _logger = logger ?? NullLogger<AIAutoScaleCommand>.Instance;

    public string Name => "ai-autoscale";
    public string RequiredFeature => JwtEntitlementValidator.AutoScale;
    public string DisplayName => "Auto Scale";
    public bool ClaimsAIToolSlot => true;

    public async Task<int> ExecuteAsync(string authToken, string[] args)
    {
        var ownerWindow = obvaVo.ResolvedWindowHandle;

        // 1. Pick the pages, the current one pre-selected. COM is kept off the UI thread.
        var pages = await Task.Run(() => obvaVo.LoadJobPages());
        if (pages.Count == 0)
        {
            notifications.ShowError("No pages found in the current ObvaVo job.");
            return (int)ExitCode.RequestFailed;
        }

        var selectionViewModel = new PageSelectionViewModel { DialogTitle = "Auto Scale — Page Selection", ShowDisclaimer = true };
        selectionViewModel.LoadPages(pages.Select(p => (p.Guid, p.Name)), obvaVo.CurrentPageId);
        var selectionDialog = new PageSelectionDialog { DataContext = selectionViewModel };
        selectionDialog.SetOwnerFromHandle(ownerWindow);
        if (selectionDialog.ShowDialog() != true)
        {
            _logger.LogInformation("User cancelled the Auto Scale page selection");
            return (int)ExitCode.OperationCancelled;
        }

        var selectedGuids = selectionViewModel.GetSelectedPageGuids();
        var selectedPages = pages.Where(p => selectedGuids.Contains(p.Guid)).ToList();

        // 2. Detect the scale of every chosen page.
        List<AutoScalePageResult> results;
        IReadOnlyList<PageOutcome> outcomes;
        try
        {
            // Many pages run behind ai-takeoff's cancellable progress dialog.
            (results, outcomes) = await DetectScalesAsync(authToken, selectedPages,
                submissions => AITakeoffCommand.AnalyzePagesAsync(takeoffService, notifications, obvaVo, authToken, submissions));
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("User cancelled the scale detection of {PageCount} page(s)", selectedPages.Count);
            notifications.ShowSuccess("Auto Scale cancelled.");
            return (int)ExitCode.OperationCancelled;
        }

        notifications.Dismiss();

        // 3. Let the user check each result; selecting a row shows that page in the host.
        var resultsViewModel = new AutoScaleResultsViewModel();
        resultsViewModel.LoadResults(results);
        resultsViewModel.NavigateToPage += pageGuid => obvaVo.MakePageActive(pageGuid);
        var resultsDialog = new AutoScaleResultsDialog { DataContext = resultsViewModel };
        resultsDialog.SetOwnerFromHandle(ownerWindow);
        if (resultsDialog.ShowDialog() != true)
        {
            _logger.LogInformation("User cancelled the Auto Scale results");
            return (int)ExitCode.OperationCancelled;
        }

        // 4. Write the kept scales.
        var applied = ApplyScales(resultsViewModel.GetSelectedResults(), outcomes);

        analytics.TrackEvent("Boost | Auto Scale",
            new Dictionary<string, object>
            {
                ["pagesAnalyzed"] = results.Count,
                ["scalesDetected"] = results.Count(r => r.HasScale),
                ["pagesFailed"] = results.Count(r => r.ErrorMessage is not null),
                ["scalesApplied"] = applied
            },
            "belveria://boost/auto-scale");

        notifications.ShowSuccess($"Auto Scale complete: scale applied to {applied} page(s).");
        return (int)ExitCode.Success;
    }

    /// <summary>
    /// Sends the pages asking for the scale only and gives one result per page: its scale, or the
    /// error its analysis failed with. The outcomes are returned as well because applying a scale
    /// goes through the project the API returned. <paramref name="submit"/> sends the pages (the
    /// command shows its progress dialog there).
    /// </summary>
    internal async Task<(List<AutoScalePageResult> Results, IReadOnlyList<PageOutcome> Outcomes)> DetectScalesAsync(
        string authToken, IReadOnlyList<PageEntry> pages,
        Func<IReadOnlyList<PageSubmission>, Task<IReadOnlyList<PageOutcome>>> submit)
    {
        var submissions = pages
            .Where(p => !string.IsNullOrEmpty(p.ImagePath))
            .Select(p => new PageSubmission(p.Guid, p.ImagePath!, new ProjectOptions { AutoScale = true, UseSseService = true },
                obvaVo.GetPdfPageIndex(p.Guid), obvaVo.GetPageRotation(p.Guid)))
            .ToList();

        var outcomes = await submit(submissions);
        var byPage = outcomes.ToDictionary(o => o.Page.PageGuid, StringComparer.OrdinalIgnoreCase);

        var results = pages.Select(p => byPage.GetValueOrDefault(p.Guid) switch
        {
            null => new AutoScalePageResult { PageGuid = p.Guid, PageName = p.Name, Status = "Failed", ErrorMessage = "The page has no image." },
            { Project: { } project } => new AutoScalePageResult
            {
                PageGuid = p.Guid, PageName = p.Name, Scale = project.Scale,
                Status = project.Scale?.FloatValue > 0 ? "Detected" : "Not found"
            },
            var failed => new AutoScalePageResult
            {
                PageGuid = p.Guid, PageName = p.Name, Status = "Failed",
                ErrorMessage = failed.Error?.Message ?? "The page could not be analyzed."
            }
        }).ToList();

        return (results, outcomes);
    }

    /// <summary>Writes each given result's scale onto its page; returns how many pages got one.</summary>
    internal int ApplyScales(IEnumerable<AutoScalePageResult> selected, IReadOnlyList<PageOutcome> outcomes)
    {
        var applied = 0;
        foreach (var result in selected)
        {
            var outcome = outcomes.FirstOrDefault(o => string.Equals(o.Page.PageGuid, result.PageGuid, StringComparison.OrdinalIgnoreCase));
            if (outcome?.Project is null)
                continue;

            takeoffService.ApplyDetectedScale(obvaVo, result.PageGuid, outcome.Page.ImagePath, outcome.Project);
            applied++;
        }

        return applied;
    }
}
