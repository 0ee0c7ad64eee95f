using BelveRia.SDK.Interfaces;
using BelveRia.SDK.Models.AutoLinking;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.Project;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Sends page images to the BelveRia AI API, waits for their results and turns the predictions
/// into ObvaVo takeoff items and sections.
/// </summary>
public class AITakeoffService
{
    private readonly IBoostClient _boostClient;
    private readonly ISseEventService _sseEventService;
    private readonly ILogger<AITakeoffService> _logger;

    public AITakeoffService(IBoostClient boostClient, ISseEventService sseEventService, ILogger<AITakeoffService>? logger = null)
    {
        _boostClient = boostClient;
        _sseEventService = sseEventService;
        _logger = logger ?? NullLogger<AITakeoffService>.Instance;
    }

    public void EnableAutoScaleIfNeeded(IObvaVoService obvaVo, string pageGuid, ProjectOptions options)
        => throw new NotImplementedException("issue #7");

    public Task<ProjectResult> SubmitAndAwaitAsync(string? authToken, string filePath, ProjectOptions options,
        int pageIndex, int pageRotation, bool skipApiResponseLogging = false)
        => throw new NotImplementedException("issue #7");

    public Task<IReadOnlyList<PageOutcome>> SubmitPagesAsync(string authToken, IReadOnlyList<PageSubmission> submissions,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        => throw new NotImplementedException("issue #7");

    public Task<AutoLinkingResultResponse> SubmitAutoLinkAndAwaitAsync(string authToken, Guid clientJobId, List<AutoLinkingFileInfo> files)
        => throw new NotImplementedException("issue #7");

    public void ApplyDetectedScale(IObvaVoService obvaVo, string pageGuid, string filePath, ProjectResult project)
        => throw new NotImplementedException("issue #7");

    public void CreateTakeoffItems(IObvaVoService obvaVo, ProjectResult project, string jobId, string pageId,
        Func<ProcessType, (string Section, string Item)?> map, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    public void CreateLinearTakeoffItems(IObvaVoService obvaVo, ProjectResult project, string jobId, string pageId,
        Func<ProcessType, string?> map, bool hasShapeTag, string folderName, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    internal void PlanAreaItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        Func<ProcessType, (string Section, string Item)?> map, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    internal void PlanCeilingItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    internal void PlanLinearItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        Func<ProcessType, string?> map, bool hasShapeTag, string folderName, double? height = null, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    internal void PlanPaintingItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid, double? height, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    internal void PlanWindowItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        ShapeTypes shapeTag, string folderName, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    internal void PlanCountItems(IObvaVoService obvaVo, TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        IReadOnlySet<string> selectedCountNames, int pageRotation = 0)
        => throw new NotImplementedException("issue #7");

    internal void ExecuteTakeoffPlan(IObvaVoService obvaVo, string jobId, IReadOnlyList<PlannedTakeoffItem> plan)
        => throw new NotImplementedException("issue #7");
}
