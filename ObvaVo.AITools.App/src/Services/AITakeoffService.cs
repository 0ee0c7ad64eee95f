using System.Globalization;
using System.IO;
using System.Text.Json;
using BelveRia.SDK.Interfaces;
using BelveRia.SDK.Models.AutoLinking;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.Project;
using BelveRia.SDK.Models.Sse;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Sends page images to the BelveRia AI API, waits for their results and turns the predictions
/// into ObvaVo takeoff items and sections.
/// </summary>
/// <remarks>
/// Predictions are 0..1 fractions of the image that was sent. For a PDF page that image is the
/// render turned counter-clockwise by the page's rotation, while sections are stored in the
/// page's own frame; so every point is turned back (clockwise) before it is written, and the page
/// size given as the fallback for a section is the image size with its sides swapped for quarter
/// turns.
/// </remarks>
public class AITakeoffService
{
    /// <summary>Where a page's scale lives: the page property group and name read and written here.</summary>
    internal const string ScaleGroup = "Scale";
    internal const string ScaleProperty = "Scale";

    /// <summary>ObvaVo's wall-height input, read back by other tools as Input_Height.</summary>
    internal const string HeightProperty = "Input_Height";

    private const string AreaType = "Area";
    private const string LinearType = "Linear";
    private const string WallAreaType = "Wall Area";
    private const string CountType = "Count";

    /// <summary>How often a project or auto-linking job is asked for its status while it runs.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly IBoostClient _boostClient;
    private readonly ISseEventService _sseEventService;
    private readonly ILogger<AITakeoffService> _logger;

    public AITakeoffService(IBoostClient boostClient, ISseEventService sseEventService, ILogger<AITakeoffService>? logger = null)
    {
        _boostClient = boostClient;
        _sseEventService = sseEventService;
        _logger = logger ?? NullLogger<AITakeoffService>.Instance;
    }

    // ----------------------------------------------------------------------
    // Scale
    // ----------------------------------------------------------------------

    /// <summary>
    /// A page that has no scale yet asks the API to detect one, so its new items can be measured.
    /// A page the user already scaled keeps its scale and AutoScale stays as it was.
    /// </summary>
    public void EnableAutoScaleIfNeeded(IObvaVoService obvaVo, string pageGuid, ProjectOptions options)
    {
        if (string.IsNullOrEmpty(obvaVo.GetPageProperty(pageGuid, ScaleGroup, ScaleProperty)))
            options.AutoScale = true;
    }

    /// <summary>
    /// Writes the scale the API detected onto the page. A result without a usable scale leaves
    /// the page as it is.
    /// </summary>
    public void ApplyDetectedScale(IObvaVoService obvaVo, string pageGuid, string filePath, ProjectResult project)
    {
        if (project.Scale?.FloatValue is not { } value || value <= 0)
        {
            _logger.LogInformation("No scale detected for page {PageGuid} ({FilePath})", pageGuid, filePath);
            return;
        }

        obvaVo.SetPageProperty(pageGuid, ScaleGroup, ScaleProperty, value.ToString(CultureInfo.InvariantCulture));
        _logger.LogInformation("Applied detected scale {Scale} ({Text}) to page {PageGuid} ({FilePath})",
            value, project.Scale!.Scale, pageGuid, filePath);
    }

    // ----------------------------------------------------------------------
    // Submission
    // ----------------------------------------------------------------------

    /// <summary>
    /// Sends one page and waits for its project. A PDF page is rendered to JPEG first; an image is
    /// sent as it is. A failed or aborted project throws with the server's message.
    /// </summary>
    public Task<ProjectResult> SubmitAndAwaitAsync(string? authToken, string filePath, ProjectOptions options,
        int pageIndex, int pageRotation, bool skipApiResponseLogging = false)
        => SubmitCoreAsync(authToken, filePath, options, pageIndex, pageRotation, skipApiResponseLogging, CancellationToken.None);

    /// <summary>
    /// Sends every page at once. Each submission gets an outcome holding its project or the error
    /// it failed with, so one failing page does not fail the others. Progress reports the number
    /// of pages finished; cancelling throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<IReadOnlyList<PageOutcome>> SubmitPagesAsync(string authToken, IReadOnlyList<PageSubmission> submissions,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var finished = 0;
        var outcomes = await Task.WhenAll(submissions.Select(async page =>
        {
            PageOutcome outcome;
            try
            {
                var project = await SubmitCoreAsync(authToken, page.ImagePath, page.Options, page.PageIndex,
                    page.PageRotation, skipApiResponseLogging: true, cancellationToken);
                outcome = new PageOutcome(page, project, null);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "AI takeoff failed for page {PageGuid}", page.PageGuid);
                outcome = new PageOutcome(page, null, ex);
            }

            progress?.Report(Interlocked.Increment(ref finished));
            return outcome;
        }));

        cancellationToken.ThrowIfCancellationRequested();
        return outcomes;
    }

    private async Task<ProjectResult> SubmitCoreAsync(string? authToken, string filePath, ProjectOptions options,
        int pageIndex, int pageRotation, bool skipApiResponseLogging, CancellationToken cancellationToken)
    {
        _boostClient.SetBearerToken(authToken ?? string.Empty);
        _sseEventService.SetBearerToken(authToken ?? string.Empty);

        var isPdf = Path.GetExtension(filePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        var imagePath = isPdf ? await Task.Run(() => RenderPdfPage(filePath, pageIndex, pageRotation), cancellationToken) : filePath;

        Guid projectId;
        string? jobId;
        try
        {
            using var created = await _boostClient.CreateProjectAsync(imagePath, options, cancellationToken);
            projectId = created.RootElement.GetProperty("project_id").GetGuid();
            jobId = created.RootElement.TryGetProperty("job_id", out var job) && job.ValueKind == JsonValueKind.String
                ? job.GetString()
                : null;
        }
        finally
        {
            // The rendered JPEG is a temp file of this call only.
            if (isPdf)
                try { File.Delete(imagePath); } catch { }
        }

        _logger.LogInformation("Created project {ProjectId} for {FilePath} (page {PageIndex})", projectId, filePath, pageIndex);

        if (options.UseSseService)
            await AwaitEventsAsync(jobId ?? projectId.ToString(), cancellationToken);
        else
            await PollProjectAsync(projectId, cancellationToken);

        var result = await _boostClient.GetProjectResultAsync(projectId, cancellationToken)
                     ?? throw new InvalidOperationException($"BelveRia returned no result for project {projectId}.");
        if (result.Status == ProcessType.Failed)
            throw new InvalidOperationException(result.Error ?? $"BelveRia project {projectId} failed.");

        if (!skipApiResponseLogging)
            _logger.LogInformation("Project {ProjectId} result: {Result}", projectId, JsonSerializer.Serialize(result));
        return result;
    }

    /// <summary>
    /// Renders the PDF page to JPEG at its native size (PdfRenderer, or the embedded raster when
    /// the renderer fails), as Auto Bookmark does, but turned counter-clockwise by the page's
    /// rotation; <see cref="ToPage(Vector, int)"/> undoes that turn.
    /// </summary>
    private static string RenderPdfPage(string filePath, int pageIndex, int pageRotation)
    {
        var (width, height) = PdfImageExtractor.GetImageDimensions(filePath, pageIndex);
        return PageImageConverter.GetJpegPath(filePath, pageIndex,
            width > 0 && height > 0 ? (width, height) : null, pageRotation);
    }

    /// <summary>Waits for the job's final event; an error event, or a stream that ends without one, throws.</summary>
    private async Task AwaitEventsAsync(string jobId, CancellationToken cancellationToken)
    {
        var final = await _sseEventService.WaitForCompletionAsync(jobId, cancellationToken);
        if (final is null)
            throw new InvalidOperationException($"The BelveRia event stream for job {jobId} ended before the job finished.");
        if (final.EventType == SseEventType.Error || final.Status is JobStatus.FAILED or JobStatus.ABORTED)
            throw new InvalidOperationException(final.Message ?? $"BelveRia job {jobId} {final.Status}.");
    }

    /// <summary>Asks for the project's status until it is complete; a failed project throws with its error.</summary>
    private async Task PollProjectAsync(Guid projectId, CancellationToken cancellationToken)
    {
        while (true)
        {
            using var project = await _boostClient.GetProjectAsync(projectId, cancellationToken);
            var root = project.RootElement;
            var status = root.GetProperty("status").GetString();
            if (string.Equals(status, nameof(ProcessType.Complete), StringComparison.OrdinalIgnoreCase))
                return;
            if (string.Equals(status, nameof(ProcessType.Failed), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                        ? error.GetString()
                        : $"BelveRia project {projectId} failed.");

            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    /// <summary>
    /// Starts the auto-linking job for the uploaded files, waits for it to leave PROCESSING and
    /// returns its result; the caller decides what a FAILED or PARTIAL status means.
    /// </summary>
    public async Task<AutoLinkingResultResponse> SubmitAutoLinkAndAwaitAsync(string authToken, Guid clientJobId, List<AutoLinkingFileInfo> files)
    {
        _boostClient.SetBearerToken(authToken);

        var started = await _boostClient.CreateAutoLinkingJobAsync(
            new AutoLinkingInitiationRequest { ClientJobId = clientJobId, FileIdList = files });
        var asyncJobId = started.AsyncJobId?.ToString()
                         ?? throw new InvalidOperationException(started.Message ?? "BelveRia did not start the auto-linking job.");
        _logger.LogInformation("Auto-linking job {AsyncJobId} started for {FileCount} file(s)", asyncJobId, files.Count);

        while (true)
        {
            var result = await _boostClient.GetAutoLinkingResultsAsync(asyncJobId);
            if (result.Status != AutoLinkingProjectStatus.PROCESSING)
                return result;
            await Task.Delay(PollInterval);
        }
    }

    // ----------------------------------------------------------------------
    // Single-page items (area and linear commands)
    // ----------------------------------------------------------------------

    /// <summary>
    /// Creates the area items the map accepts on one page, with their sections and backouts, and
    /// shows them.
    /// </summary>
    public void CreateTakeoffItems(IObvaVoService obvaVo, ProjectResult project, string jobId, string pageId,
        Func<ProcessType, (string Section, string Item)?> map, int pageRotation = 0)
    {
        var plan = new TakeoffPlanBuilder();
        PlanAreaItems(plan, project, pageId, map, pageRotation);
        ExecuteTakeoffPlan(obvaVo, jobId, plan.Build());
    }

    /// <summary>Creates the linear items the map accepts on one page, in the given folder, and shows them.</summary>
    public void CreateLinearTakeoffItems(IObvaVoService obvaVo, ProjectResult project, string jobId, string pageId,
        Func<ProcessType, string?> map, bool hasShapeTag, string folderName, int pageRotation = 0)
    {
        var plan = new TakeoffPlanBuilder();
        PlanLinearItems(plan, project, pageId, map, hasShapeTag, folderName, pageRotation: pageRotation);
        ExecuteTakeoffPlan(obvaVo, jobId, plan.Build());
    }

    // ----------------------------------------------------------------------
    // Planning (ai-takeoff, many pages into one plan)
    // ----------------------------------------------------------------------

    /// <summary>Each prediction the map accepts becomes an Area section, in the (folder, item) the map names.</summary>
    internal void PlanAreaItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        Func<ProcessType, (string Section, string Item)?> map, int pageRotation = 0)
    {
        foreach (var prediction in project.Predictions)
        {
            if (map(prediction.ProcessType) is not { } target)
                continue;
            plan.GetOrCreateItem(target.Item, AreaType, target.Section).Sections
                .Add(Shape(project, pageGuid, prediction, pageRotation));
        }
    }

    /// <summary>Ceiling predictions become Area sections of the Ceiling item.</summary>
    internal void PlanCeilingItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid, int pageRotation = 0)
    {
        foreach (var prediction in project.Predictions.Where(p => p.ProcessType == ProcessType.Ceiling))
            plan.GetOrCreateItem("Ceiling", AreaType, "Ceilings").Sections.Add(Shape(project, pageGuid, prediction, pageRotation));
    }

    /// <summary>
    /// Each prediction the map accepts becomes a Linear section of the item the map names, in the
    /// given folder. When walls were asked for by shape tag, the tag's label read off the plan
    /// names the wall type, so each type gets its own item. A height is written onto the item.
    /// </summary>
    internal void PlanLinearItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        Func<ProcessType, string?> map, bool hasShapeTag, string folderName, double? height = null, int pageRotation = 0)
    {
        foreach (var prediction in project.Predictions)
        {
            if (map(prediction.ProcessType) is not { } name)
                continue;
            if (hasShapeTag && !string.IsNullOrEmpty(prediction.Label))
                name = $"{name} {prediction.Label}";
            var item = plan.GetOrCreateItem(name, LinearType, folderName);
            SetHeight(item, height);
            item.Sections.Add(Shape(project, pageGuid, prediction, pageRotation));
        }
    }

    /// <summary>
    /// Both faces of every wall (the double-wall predictions) become sections of the Painting wall
    /// area item, whose height turns their length into the painted surface.
    /// </summary>
    internal void PlanPaintingItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid, double? height, int pageRotation = 0)
    {
        foreach (var prediction in project.Predictions.Where(p => p.ProcessType == ProcessType.DoubleWall))
        {
            var item = plan.GetOrCreateItem("Painting", WallAreaType, "Painting");
            SetHeight(item, height);
            item.Sections.Add(Shape(project, pageGuid, prediction, pageRotation));
        }
    }

    /// <summary>
    /// Windows are counted: one section per page holds every window's centre with its rotation.
    /// Asked for by shape tag, each tag label read off the plan gets its own item.
    /// </summary>
    internal void PlanWindowItems(TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        ShapeTypes shapeTag, string folderName, int pageRotation = 0)
    {
        var windows = project.Predictions.Where(p => p.ProcessType == ProcessType.Window)
            .GroupBy(p => shapeTag != ShapeTypes.None && !string.IsNullOrEmpty(p.Label) ? $"Window {p.Label}" : "Window");
        foreach (var group in windows)
            plan.GetOrCreateItem(group.Key, CountType, folderName).Sections.Add(Symbols(project, pageGuid, group, pageRotation));
    }

    /// <summary>
    /// Count symbols whose label is among the names the user picked: one item per name, in its
    /// category folder (Doors, Plumbing Fixtures, Other), one section per page with every symbol's
    /// centre and rotation. Other labels are dropped.
    /// </summary>
    internal void PlanCountItems(IObvaVoService obvaVo, TakeoffPlanBuilder plan, ProjectResult project, string pageGuid,
        IReadOnlySet<string> selectedCountNames, int pageRotation = 0)
    {
        var counts = project.Predictions
            .Where(p => p.ProcessType == ProcessType.Count && p.Label is not null && selectedCountNames.Contains(p.Label))
            .GroupBy(p => p.Label!, StringComparer.OrdinalIgnoreCase);
        foreach (var group in counts)
            plan.GetOrCreateItem(group.Key, CountType, CountShapeDefinitions.GetCategoryFolder(group.Key)).Sections.Add(Symbols(project, pageGuid, group, pageRotation));
    }

    /// <summary>
    /// Creates every planned item once (an existing item of the same name in the folder is
    /// reused), its sections and their backouts, then shows all the new sections together.
    /// Runs inside the caller's transaction.
    /// </summary>
    internal void ExecuteTakeoffPlan(IObvaVoService obvaVo, string jobId, IReadOnlyList<PlannedTakeoffItem> plan)
    {
        var created = new List<string>();
        foreach (var item in plan)
        {
            var itemGuid = obvaVo.CreateTakeoffItem(jobId, item.Name, item.PsItemType, item.FolderPath);
            if (item.ItemProperties is { Count: > 0 } properties)
                obvaVo.SetItemProperties(itemGuid, properties);

            foreach (var section in item.Sections)
            {
                var sectionGuid = obvaVo.CreateTakeoffSection(itemGuid, section.PageId, section.Points,
                    section.PageWidth, section.PageHeight, section.Rotations);
                created.Add(sectionGuid);
                foreach (var backout in section.Backouts ?? [])
                    created.Add(obvaVo.CreateBackoutSection(sectionGuid, section.PageId, backout, section.PageWidth, section.PageHeight));
            }
        }

        obvaVo.ShowSections(created.Where(g => !string.IsNullOrEmpty(g)));
        _logger.LogInformation("Created {ItemCount} takeoff item(s) with {SectionCount} section(s) in job {JobId}",
            plan.Count, created.Count, jobId);
    }

    // ----------------------------------------------------------------------
    // Geometry
    // ----------------------------------------------------------------------

    private static void SetHeight(PlannedTakeoffItem item, double? height)
    {
        if (height is { } h)
            item.ItemProperties = new Dictionary<string, string> { [HeightProperty] = h.ToString(CultureInfo.InvariantCulture) };
    }

    /// <summary>One shape as a section on the page, with its backouts.</summary>
    private static PlannedSection Shape(ProjectResult project, string pageGuid, Prediction prediction, int pageRotation)
    {
        var (width, height) = PageSize(project, pageRotation);
        return new PlannedSection(pageGuid, ToPage(prediction.Points, pageRotation), width, height,
            Backouts: prediction.Backouts.Count > 0 ? prediction.Backouts.Select(b => ToPage(b, pageRotation)).ToList() : null);
    }

    /// <summary>Many symbols as one section on the page: each symbol's centre with its rotation.</summary>
    private static PlannedSection Symbols(ProjectResult project, string pageGuid, IEnumerable<Prediction> predictions, int pageRotation)
    {
        var (width, height) = PageSize(project, pageRotation);
        var list = predictions.ToList();
        return new PlannedSection(pageGuid,
            list.Select(p => ToPage(Centre(p.Points), pageRotation)).ToList(), width, height,
            Rotations: list.Select(p => (((p.Rotation ?? 0) + pageRotation) % 360 + 360) % 360).ToList());
    }

    private static Vector Centre(List<Vector> points) =>
        new() { X = points.Average(p => p.X), Y = points.Average(p => p.Y) };

    private static (int Width, int Height) PageSize(ProjectResult project, int pageRotation) =>
        pageRotation is 90 or 270 ? (project.ImageHeight, project.ImageWidth) : (project.ImageWidth, project.ImageHeight);

    private static List<Vector> ToPage(IEnumerable<Vector> points, int pageRotation) =>
        points.Select(p => ToPage(p, pageRotation)).ToList();

    /// <summary>Turns a point of the sent image clockwise by the page's rotation, undoing the render's counter-clockwise turn.</summary>
    private static Vector ToPage(Vector p, int pageRotation) => pageRotation switch
    {
        90 => new Vector { X = 1 - p.Y, Y = p.X },
        180 => new Vector { X = 1 - p.X, Y = 1 - p.Y },
        270 => new Vector { X = p.Y, Y = 1 - p.X },
        _ => p
    };
}
