/*
 * Runs an AI wall/linear analysis on the page open in ObvaVo and turns the result into Linear
 * takeoff items. A modal dialog collects the shape filter and the walls choice. The current page's
 * file, PDF page index, job and page identifiers are then read once and reused for every later
 * step. The analysis is submitted and awaited, a detected scale is applied when auto-scale is on,
 * and item creation runs inside a transaction on a worker thread. Any exception from the
 * submission onward is logged, tracked and shown to the user, and the command returns
 * RequestFailed.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BelveRia.SDK.Models.Common;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.ViewModels;
using ObvaVo.AITools.App.Views;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Runs AI linear/wall analysis on the current ObvaVo page and creates Linear takeoff items.
/// </summary>
public class AITakeoffLinearCommand : IPluginCommand
{
    private readonly IObvaVoService _obvaVo;
    private readonly IObvaVoTransactions _transactions;
    private readonly AITakeoffService _takeoffService;
    private readonly INotificationService _notifications;
    private readonly IPendoAnalyticsService _analytics;
    private readonly ILogger<AITakeoffLinearCommand> _logger;

    public string Name => "ai-takeoff-linear";
    public string RequiredFeature => "BelveRia";

    public string? DisplayName => "BelveRia";

    public bool ClaimsAIToolSlot => true;

    public AITakeoffLinearCommand(
        IObvaVoService obvaVo,
        IObvaVoTransactions transactions,
        AITakeoffService takeoffService,
        INotificationService notifications,
        IPendoAnalyticsService analytics,
        ILogger<AITakeoffLinearCommand>? logger = null)
    {
        _obvaVo = obvaVo;
        _transactions = transactions;
        _takeoffService = takeoffService;
        _notifications = notifications;
        _analytics = analytics;
        _logger = logger ?? NullLogger<AITakeoffLinearCommand>.Instance;
    }

    public async Task<int> ExecuteAsync(string? authToken, string[] args)
    {
        var viewModel = new AITakeoffLinearViewModel();
        var dialog = new AITakeoffLinearDialog { DataContext = viewModel };
        dialog.SetOwnerFromHandle(_obvaVo.ResolvedWindowHandle);
        // ShowDialog returns a nullable bool, so both false and null (closed without a result)
        // count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            _logger.LogInformation("User cancelled the linear selection dialog");
            return (int)ExitCode.OperationCancelled;
        }

        var selectedShape = viewModel.SelectedShapeTag;
        var includeWalls = viewModel.IncludeWalls;
        _logger.LogInformation("Linear options — Shape: {Shape}, Walls: {Walls}", selectedShape, includeWalls);

        var filePath = _obvaVo.CurrentPageFilePath;
        var pageIndex = _obvaVo.CurrentPagePdfPageIndex;
        var obvaVoJobId = _obvaVo.CurrentJobId;
        var currentPageId = _obvaVo.CurrentPageId;

        // Only the file path is checked here; the other page values are passed on as they were
        // read.
        if (string.IsNullOrEmpty(filePath))
        {
            _notifications.ShowError("No page is currently selected in ObvaVo.");
            return (int)ExitCode.RequestFailed;
        }

        _logger.LogInformation("Current page file: {FilePath}", filePath);

        // Linear and DoubleWall are always set opposite to each other, so exactly one of them is
        // requested. The All choice is sent as a null shape rather than as a shape value.
        var options = new BelveRia.SDK.Models.Project.ProjectOptions
        {
            Linear = !includeWalls,
            DoubleWall = includeWalls,
            WallTypeShape = selectedShape == ShapeTypes.All ? null : selectedShape
        };

        // Must run before submission: options.AutoScale is read again after the analysis to decide
        // whether to apply a detected scale.
        _takeoffService.EnableAutoScaleIfNeeded(_obvaVo, currentPageId, options);

        // The rotation is read outside the try, so an exception here is not caught by the handler
        // below.
        var pageRotation = _obvaVo.GetPageRotation(currentPageId);
        try
        {
            var project = await _takeoffService.SubmitAndAwaitAsync(
                authToken, filePath, options, pageIndex, pageRotation);

            if (options.AutoScale)
                _takeoffService.ApplyDetectedScale(_obvaVo, currentPageId, filePath, project);

            // The using block disposes the transaction even when item creation throws, and the
            // catch below then reports that failure.
            using (_transactions.Begin("AI Linear Takeoff", "Updating the drawing, one moment please…"))
            {
                // The mapper names items by process type: Linear becomes "Linear", DoubleWall
                // becomes "Double Walls", and any other type yields null.
                await Task.Run(() => _takeoffService.CreateLinearTakeoffItems(
                    _obvaVo, project, obvaVoJobId, currentPageId, pt => pt switch
                    {
                        ProcessType.Linear => "Linear",
                        ProcessType.DoubleWall => "Double Walls",
                        _ => null
                    }, false, "Walls", pageRotation));
            }

            _analytics.TrackEvent("Boost | Linear Takeoff",
                new Dictionary<string, object> { ["includeWalls"] = includeWalls, ["shapeTag"] = selectedShape.ToString() },
                "belveria://boost/linear-takeoff");
            _notifications.ShowSuccess("Boost Takeoff linear analysis complete.");
            return (int)ExitCode.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Boost Takeoff linear failed");
            _analytics.TrackEvent("Boost | Linear Takeoff Error",
                new Dictionary<string, object> { ["errorMessage"] = ex.Message },
                "belveria://boost/linear-takeoff");
            _notifications.ShowError($"Boost Takeoff failed: {ex.Message}");
            return (int)ExitCode.RequestFailed;
        }
    }
}
