/*
 * Runs an area takeoff on the page currently open in ObvaVo. A dialog picks footprint or net area,
 * and the page's file path, PDF index, job id and page id are read. A ProjectOptions with only the
 * chosen flag set is then submitted through AITakeoffService. When the result returns, the
 * detected scale may be applied, and takeoff items are created inside an ObvaVo transaction on a
 * worker thread. Success and failure each send one analytics event and one notification, and the
 * method returns an ExitCode cast to int.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.ViewModels;
using ObvaVo.AITools.App.Views;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Produce Footprint or Net Area results for the current page. The user picks one area type;
/// the corresponding <see cref="ProjectOptions"/> flag is set before analysis.
/// </summary>
public class AITakeoffAreaCommand(
    IObvaVoService obvaVo,
    IObvaVoTransactions transactions,
    AITakeoffService takeoffService,
    INotificationService notifications,
    IPendoAnalyticsService analytics,
    ILogger<AITakeoffAreaCommand>? logger = null) : IPluginCommand
{
    /// <summary>
    /// Falls back to a no-op logger so the command still runs when no logger is injected.
    /// </summary>
    private readonly ILogger<AITakeoffAreaCommand> _logger = logger ?? NullLogger<AITakeoffAreaCommand>.Instance;

    public string Name => "ai-takeoff-area";
    public string RequiredFeature => "BelveRia";
    public string DisplayName => "BelveRia";
    public bool ClaimsAIToolSlot => true;

    public async Task<int> ExecuteAsync(string authToken, string[] args)
    {
        // ----------------------------------------------------------------------
        // 1. Pick an area type.
        // ----------------------------------------------------------------------
        var viewModel = new AITakeoffAreaViewModel();
        var dialog = new AITakeoffAreaDialog { DataContext = viewModel };
        dialog.SetOwnerFromHandle(obvaVo.ResolvedWindowHandle);
        // ShowDialog returns a nullable bool, so both false and null count as cancellation.
        if (dialog.ShowDialog() != true)
        {
            _logger.LogInformation("User cancelled the area selection dialog");
            return (int)ExitCode.OperationCancelled;
        }

        var selectedArea = viewModel.SelectedAreaType;
        _logger.LogInformation("Area type selected: {AreaType}", selectedArea);

        // ----------------------------------------------------------------------
        // 2. Snapshot the current page from ObvaVo.
        // ----------------------------------------------------------------------
        var filePath = obvaVo.CurrentPageFilePath;
        var pageIndex = obvaVo.CurrentPagePdfPageIndex;
        var obvaVoJobId = obvaVo.CurrentJobId;
        var currentPageId = obvaVo.CurrentPageId;

        // Only the file path is checked; the index and ids are passed on as read.
        if (string.IsNullOrEmpty(filePath))
        {
            notifications.ShowError("No page is currently selected in ObvaVo.");
            return (int)ExitCode.RequestFailed;
        }

        _logger.LogInformation("Current page file: {FilePath}", filePath);

        // ----------------------------------------------------------------------
        // 3. Build options — only the chosen flag is on.
        // ----------------------------------------------------------------------
        var options = new ProjectOptions
        {
            Footprint = selectedArea == AreaType.Footprint,
            NetArea = selectedArea == AreaType.NetArea
        };

        // The options object is handed over before submission, and its AutoScale flag is read
        // again once the result returns, so this call must stay ahead of SubmitAndAwaitAsync.
        takeoffService.EnableAutoScaleIfNeeded(obvaVo, currentPageId, options);
        var pageRotation = obvaVo.GetPageRotation(currentPageId);

        // ----------------------------------------------------------------------
        // 4. Submit + await result.
        // ----------------------------------------------------------------------
        ProjectResult project;
        try
        {
            project = await takeoffService.SubmitAndAwaitAsync(
                authToken, filePath, options, pageIndex, pageRotation, skipApiResponseLogging: true);

            // The scale detected by the analysis is written back to the page only when auto-scale
            // is on for this run, and this happens before any items are created.
            if (options.AutoScale)
                takeoffService.ApplyDetectedScale(obvaVo, currentPageId, filePath, project);

            // Disposing the transaction at the end of the using block closes it even if item
            // creation throws.
            using (transactions.Begin("AI Area Takeoff", "Updating the drawing, one moment please…"))
            {
                // The mapper turns each process type into a pair of names, so AreaFootprint
                // becomes ("Area", "Footprint").
                await Task.Run(() => takeoffService.CreateTakeoffItems(
                    obvaVo, project, obvaVoJobId, currentPageId,
                    processType =>
                    {
                        if (processType == ProcessType.AreaNetArea)
                            return ("Area", "Net Area");
                        if (processType == ProcessType.AreaFootprint)
                            return ("Area", "Footprint");
                        // Any other process type maps to null.
                        return null;
                    }, pageRotation: pageRotation));
            }

            // This is reached only after the items are created, so a failed run sends the error
            // event instead.
            analytics.TrackEvent("Boost | Area Takeoff",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["areaType"] = selectedArea.ToString()
                },
                "belveria://boost/area-takeoff");

            notifications.ShowSuccess("Boost Takeoff analysis complete.");
            return (int)ExitCode.Success;
        }
        catch (Exception ex)
        {
            // Any exception from submission, scaling or item creation lands here, and its message
            // goes to the log, the analytics event and the error notification.
            _logger.LogError(ex, "Boost Takeoff failed");
            analytics.TrackEvent("Boost | Area Takeoff Error",
                new System.Collections.Generic.Dictionary<string, object>
                {
                    ["errorMessage"] = ex.Message
                },
                "belveria://boost/area-takeoff");
            notifications.ShowError($"Boost Takeoff failed: {ex.Message}");
            return (int)ExitCode.RequestFailed;
        }
    }
}
