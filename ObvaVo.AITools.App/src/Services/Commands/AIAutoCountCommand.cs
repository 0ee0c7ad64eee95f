using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using FileService.SDK.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.ViewModels;
using ObvaVo.AITools.App.Views;
using BelveRia.SDK.Interfaces;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.CountAnything;
using BelveRia.SDK.Models.Sse;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Auto Count: the user boxes one symbol on the page, and every match of it on the chosen pages
/// becomes a section of one Count item (a new one or an existing one), drawn in the chosen shape
/// and colour. The page images, the one the box was drawn on among them, go to the file service; the count-anything
/// job runs one event stream per page, so a page that fails costs only its own matches.
/// </summary>
public class AIAutoCountCommand(
    IObvaVoService obvaVo,
    IObvaVoTransactions transactions,
    IFileServiceClient fileService,
    ICountAnythingClient countClient,
    ISseEventService sseEvents,
    INotificationService notifications,
    IPendoAnalyticsService analytics,
    ILogger<AIAutoCountCommand>? logger = null) : IPluginCommand
{
    /// <summary>The plugin's own takeoff item, which carries the welcome dialog's "Don't show again" flag.</summary>
    private const string PluginItemGuid = "{FF70612D-E077-4984-B194-64BA7DB8F6AF}";

    private const string WelcomeDismissedProperty = "AutoCountWelcomeDismissed";

    private const string AnalyticsPageUrl = "belveria://boost/auto-count";

    /// <summary>Item type of the takeoff item the matches are written to, and the folder new ones go in.</summary>
    private const string CountType = "Count";

    private readonly ILogger<AIAutoCountCommand> _logger = logger ?? NullLogger<AIAutoCountCommand>.Instance;

    public string Name => "ai-autocount";
    public string RequiredFeature => JwtEntitlementValidator.AutoCount;
    public string DisplayName => "Auto Count";
    public bool ClaimsAIToolSlot => true;

    public async Task<int> ExecuteAsync(string? authToken, string[] args)
    {
        var ownerWindow = obvaVo.ResolvedWindowHandle;

        // Shown until the user ticks "Don't show again"; cancelling it ends the run.
        if (!IsWelcomeDismissed())
        {
            var welcomeViewModel = new AutoCountWelcomeViewModel();
            var welcomeDialog = new AutoCountWelcomeDialog { DataContext = welcomeViewModel };
            welcomeDialog.SetOwnerFromHandle(ownerWindow);
            if (welcomeDialog.ShowDialog() != true)
            {
                _logger.LogInformation("User cancelled from welcome dialog");
                return (int)ExitCode.OperationCancelled;
            }

            if (welcomeViewModel.DontShowAgain)
                SetWelcomeDismissed(true);
        }

        // Reselect in the dialog closes it and returns here for a new reference box.
        AutoCountViewModel viewModel;
        string referencePath;
        List<double> referenceBox;
        PageEntry referencePage;
        List<PageEntry> jobPages = [];
        while (true)
        {
            // The pick blocks until the user has drawn the box in ObvaVo, so it runs off the UI thread.
            var captured = await Task.Run(() => obvaVo.CaptureReferenceRegion("Draw a box around one symbol to count"));
            if (captured is null)
            {
                _logger.LogInformation("No reference region was selected");
                return (int)ExitCode.OperationCancelled;
            }

            (referencePath, referenceBox, _) = captured.Value;
            // The box is normalised to the page it was drawn on, so that page is the reference image; the crop is only the preview.
            referencePage = new PageEntry(obvaVo.CurrentPageId, "the reference page", obvaVo.CurrentPageFilePath);
            viewModel = new AutoCountViewModel { ScreenshotPath = referencePath };
            viewModel.LoadExistingItems(obvaVo.GetAllCountItems()
                .Select(c => new ExistingCountItem { Guid = c.Guid, Name = c.Name, Color = ToColor(c.Color) })
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase));
            viewModel.OnPagesNeeded = async () =>
            {
                jobPages = await Task.Run(() => obvaVo.LoadJobPages());
                if (jobPages.Count == 0)
                {
                    notifications.ShowError("No pages found in the current ObvaVo job.");
                    return;
                }

                viewModel.PageSelection.LoadPages(jobPages.Select(p => (p.Guid, p.Name)), obvaVo.CurrentPageId);
            };

            var dialog = new AutoCountDialog { DataContext = viewModel };
            dialog.SetOwnerFromHandle(ownerWindow);
            var dialogResult = dialog.ShowDialog();
            if (viewModel.ReselectRequested)
                continue;
            if (dialogResult != true)
            {
                _logger.LogInformation("User cancelled the Auto Count dialog");
                return (int)ExitCode.OperationCancelled;
            }

            break;
        }

        var selected = viewModel.PageSelection.GetSelectedPageGuids().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pages = jobPages.Where(p => selected.Contains(p.Guid)).ToList();
        if (pages.Count == 0)
        {
            notifications.ShowError("No pages were selected.");
            return (int)ExitCode.RequestFailed;
        }

        try
        {
            var result = await CountAsync(authToken ?? string.Empty, referencePage, referenceBox, viewModel.MatchLabel,
                pages, viewModel.Title, viewModel.SelectedExistingItemGuid, viewModel.SelectedShape, viewModel.GetDelphiColor());

            analytics.TrackEvent("Boost | Auto Count", new Dictionary<string, object>
            {
                ["pagesSelected"] = pages.Count,
                ["pagesFailed"] = result.FailedPages.Count,
                ["countFound"] = result.Count,
                ["existingItem"] = viewModel.IsExistingItem,
                ["shape"] = viewModel.SelectedShape.ToString()
            }, AnalyticsPageUrl);

            return result.ItemGuid is null ? (int)ExitCode.RequestFailed : (int)ExitCode.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Auto Count failed");
            analytics.TrackEvent("Boost | Auto Count Error", new Dictionary<string, object>
            {
                ["errorMessage"] = ex.Message
            }, AnalyticsPageUrl);
            notifications.ShowError($"Auto Count failed: {ex.Message}");
            return (int)ExitCode.RequestFailed;
        }
    }

    /// <summary>
    /// The counting work, from the reference box and the chosen pages to the Count item: uploads
    /// each page's image and the reference page's (reusing a page's cached file id while the
    /// service still has it, and a plan page's id for the reference page), asks count-anything for matches, awaits each page's job, then in one transaction
    /// writes one section per match at its centre on its page into the new or the existing item,
    /// with the shape and colour applied, and tells the user the count. A page whose job fails is
    /// named in the message and in <see cref="AutoCountResult.FailedPages"/>; the run fails only
    /// when no page could be counted.
    /// </summary>
    /// <param name="referencePage">The page the box was drawn on.</param>
    /// <param name="referenceBox">(cx, cy, w, h) of the box, normalised to <paramref name="referencePage"/>.</param>
    /// <param name="existingItemGuid">The Count item to add to; null creates one named <paramref name="title"/>.</param>
    /// <param name="delphiColor">Colour as blue * 65536 + green * 256 + red.</param>
    internal async Task<AutoCountResult> CountAsync(string authToken, PageEntry referencePage, IReadOnlyList<double> referenceBox,
        bool matchLabel, IReadOnlyList<PageEntry> pages, string title, string? existingItemGuid, ShapeTypes shape, int delphiColor)
    {
        var jobId = obvaVo.CurrentJobId;
        fileService.SetBearerToken(authToken);
        countClient.SetBearerToken(authToken);
        sseEvents.SetBearerToken(authToken);

        var failedPages = new Dictionary<string, string>();
        var newFileIds = new List<string>();

        // File id → the page it shows, with the page size sections are scaled to.
        var planFiles = new Dictionary<string, (PageEntry Page, (int width, int height)? Dims)>();
        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            notifications.ShowInfo(ProgressMessage.Format("Uploading page images…", i, pages.Count));
            if (string.IsNullOrEmpty(page.ImagePath) || !File.Exists(page.ImagePath))
            {
                failedPages[page.Name] = "the page has no image";
                continue;
            }

            var (fileId, dims) = await PageFileAsync(page, newFileIds);
            planFiles[fileId] = (page, dims);
        }

        if (planFiles.Count == 0)
            throw new InvalidOperationException("None of the selected pages has an image.");

        var referenceFileId = planFiles.FirstOrDefault(f => string.Equals(f.Value.Page.Guid, referencePage.Guid, StringComparison.OrdinalIgnoreCase)).Key
                              ?? (await PageFileAsync(referencePage, newFileIds)).FileId;

        notifications.ShowInfo("Waiting for file scanning…");
        var verdicts = await Task.WhenAll(newFileIds.Select(fileService.WaitForCleanAsync));
        if (Array.IndexOf(verdicts, false) is var infected and >= 0)
            throw new InvalidOperationException($"File {newFileIds[infected]} failed virus scanning.");

        notifications.ShowInfo($"Counting on {planFiles.Count} page(s)…");
        var response = await countClient.SubmitAsync(new CountAnythingRequest
        {
            PlanImages = [.. planFiles.Keys],
            ReferenceImage = referenceFileId,
            ReferenceCoords = [.. referenceBox],
            IncludeText = matchLabel
        });
        var streamIds = response.FileSseIds.SelectMany(d => d).ToDictionary(kv => kv.Key, kv => kv.Value);
        var outcomes = await Task.WhenAll(planFiles.Select(async file =>
            (file.Value.Page, file.Value.Dims, Job: await AwaitFileJobAsync(streamIds.GetValueOrDefault(file.Key)))));

        var counted = new List<(PageEntry Page, (int width, int height)? Dims, CountAnythingChildResult Result)>();
        foreach (var (page, dims, job) in outcomes)
        {
            if (job.Result is null)
            {
                _logger.LogWarning("Counting on page {PageName} failed: {Error}", page.Name, job.Error);
                failedPages[page.Name] = job.Error!;
            }
            else
            {
                counted.Add((page, dims, job.Result));
            }
        }

        if (counted.Count == 0)
            throw new InvalidOperationException($"No page could be counted: {string.Join("; ", failedPages.Values.Distinct())}");

        var failureSuffix = failedPages.Count > 0
            ? $" {failedPages.Count} page(s) could not be counted: {string.Join(", ", failedPages.Select(f => $"{f.Key} ({f.Value})"))}."
            : string.Empty;
        if (counted.Sum(c => c.Result.Predictions.Count) == 0)
        {
            notifications.ShowError($"Auto Count found no matches on {counted.Count} page(s).{failureSuffix}");
            return new AutoCountResult(null, 0, failedPages);
        }

        string itemGuid;
        var sections = new List<string>();
        using (transactions.Begin("Auto Count", "Updating the drawing, one moment please…"))
        {
            itemGuid = await Task.Run(() =>
            {
                var guid = existingItemGuid ?? obvaVo.CreateTakeoffItem(jobId, title, CountType, CountType);
                obvaVo.ApplyCountShape(guid, CountShapeDefinitions.GetShapeName(shape), CountShapeDefinitions.GetShapeXmlForType(shape));
                obvaVo.SetItemProperties(guid, new Dictionary<string, string> { ["Color"] = delphiColor.ToString(CultureInfo.InvariantCulture) });

                foreach (var (page, dims, result) in counted)
                {
                    foreach (var prediction in result.Predictions)
                    {
                        var section = obvaVo.CreateTakeoffSection(guid, page.Guid,
                            [new Vector { X = prediction.BBox[0], Y = prediction.BBox[1] }], dims?.width ?? 0, dims?.height ?? 0);
                        if (!string.IsNullOrEmpty(section))
                            sections.Add(section);
                    }
                }

                obvaVo.ShowSections(sections);
                return guid;
            });
        }

        _logger.LogInformation("Auto Count wrote {SectionCount} section(s) to {ItemGuid} across {PageCount} page(s)",
            sections.Count, itemGuid, counted.Count);
        notifications.ShowSuccess($"Auto Count complete: {sections.Count} found on {counted.Count} page(s).{failureSuffix}");
        return new AutoCountResult(itemGuid, sections.Count, failedPages);
    }

    /// <summary>
    /// The file service id of a page's JPEG, with the page size: the cached id while the service
    /// still has it, else a new upload (added to <paramref name="newFileIds"/>) that is cached on the page.
    /// </summary>
    private async Task<(string FileId, (int width, int height)? Dims)> PageFileAsync(PageEntry page, List<string> newFileIds)
    {
        var imagePath = page.ImagePath ?? throw new InvalidOperationException($"{page.Name} has no image.");
        var pageIndex = obvaVo.GetPdfPageIndex(page.Guid);
        var (cachedFileId, dims) = PageImageConverter.CheckCache(page.Guid, imagePath, pageIndex, obvaVo);
        if (cachedFileId != null)
        {
            // A cached id the service can no longer answer for counts as gone: the page is uploaded again.
            try
            {
                if (await fileService.GetFileDetailsAsync(cachedFileId) != null)
                    return (cachedFileId, dims);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Cached file {FileId} no longer exists, re-uploading page {PageGuid}", cachedFileId, page.Guid); }
        }

        var jpegPath = await Task.Run(() => PageImageConverter.GetJpegPath(imagePath, pageIndex, dims));
        var fileId = await fileService.UploadFileAsync(jpegPath);
        newFileIds.Add(fileId);
        PageImageConverter.PersistFileId(page.Guid, fileId, imagePath, obvaVo);
        return (fileId, dims);
    }

    /// <summary>
    /// Follows one page's event stream to its end: the page's result, or why it has none. Any
    /// failure stays with that page.
    /// </summary>
    private async Task<(CountAnythingChildResult? Result, string? Error)> AwaitFileJobAsync(string? streamId)
    {
        if (streamId is null)
            return (null, "the service started no job for it");
        try
        {
            var end = await sseEvents.WaitForCompletionAsync(streamId);
            var result = end is { EventType: SseEventType.Result, Data: { } data } ? data.Deserialize<CountAnythingChildResult>() : null;
            return result is { Error: null } ? (result, null) : (null, result?.Error ?? end?.Message ?? "the job ended without a result");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>ObvaVo keeps colours as a Delphi BGR integer; anything else shows as the list's default grey.</summary>
    private static Color ToColor(string? delphiColor) =>
        int.TryParse(delphiColor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bgr)
            ? Color.FromRgb((byte)bgr, (byte)(bgr >> 8), (byte)(bgr >> 16))
            : Colors.Gray;

    private bool IsWelcomeDismissed()
    {
        try
        {
            return string.Equals(obvaVo.GetItemProperty(PluginItemGuid, WelcomeDismissedProperty), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable flag shows the dialog again rather than hiding it.
            return false;
        }
    }

    private void SetWelcomeDismissed(bool dismissed)
    {
        try
        {
            obvaVo.SetItemProperties(PluginItemGuid, new Dictionary<string, string>
            {
                [WelcomeDismissedProperty] = dismissed ? bool.TrueString : bool.FalseString
            });
        }
        catch (Exception ex)
        {
            // The count goes on; the dialog simply appears again next run.
            _logger.LogWarning(ex, "Failed to write {Property} to plugin item.", WelcomeDismissedProperty);
        }
    }
}

/// <summary>
/// What a count run wrote: the Count item (null when nothing matched and nothing was written),
/// the number of sections, and each page that could not be counted (by name) with the reason.
/// </summary>
internal sealed record AutoCountResult(string? ItemGuid, int Count, IReadOnlyDictionary<string, string> FailedPages);
