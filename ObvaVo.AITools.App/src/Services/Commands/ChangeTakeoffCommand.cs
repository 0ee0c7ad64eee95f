using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.AITools.App.ViewModels;
using ObvaVo.AITools.App.Views;

namespace ObvaVo.AITools.App.Services.Commands;

/// <summary>
/// Entry point for the Change Takeoff feature. Inspects the current selection,
/// opens ChangeTakeoffDialog, and forwards to ChangeTakeoffOrchestrator on OK.
/// </summary>
public class ChangeTakeoffCommand : IPluginCommand
{
    private readonly IObvaVoService _obvaVo;
    private readonly INotificationService _notifications;
    private readonly IPendoAnalyticsService _analytics;
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<TakeoffNode>>> _loadTemplates;
    private readonly ChangeTakeoffOrchestrator _orchestrator;
    private readonly TypeIconRegistry _typeIcons;
    private readonly ILogger<ChangeTakeoffCommand> _logger;

    // Fires when there's no takeoff selection. Default shows the themed
    // SelectionRequiredDialog; tests can override.
    private readonly Action<nint> _showSelectionRequired;

    // Fires for the main picker dialog. Default shows the real WPF dialog;
    // tests can override to inject a fake dialog result.
    private readonly Func<ChangeTakeoffViewModel, nint, bool?> _showPicker;

    public string Name => "change-takeoff";
    public string DisplayName => "Change Takeoff";
    public string RequiredFeature => "ChangeTakeoff";
    public bool ClaimsAIToolSlot => true;

    public ChangeTakeoffCommand(
        IObvaVoService obvaVo,
        INotificationService notifications,
        IPendoAnalyticsService analytics,
        Func<string, CancellationToken, Task<IReadOnlyList<TakeoffNode>>> loadTemplates,
        ChangeTakeoffOrchestrator orchestrator,
        TypeIconRegistry typeIcons,
        ILogger<ChangeTakeoffCommand>? logger = null,
        Action<nint>? showSelectionRequired = null,
        Func<ChangeTakeoffViewModel, nint, bool?>? showPicker = null)
    {
        _obvaVo = obvaVo;
        _notifications = notifications;
        _analytics = analytics;
        _loadTemplates = loadTemplates;
        _orchestrator = orchestrator;
        _typeIcons = typeIcons;
        _logger = logger ?? NullLogger<ChangeTakeoffCommand>.Instance;
        _showSelectionRequired = showSelectionRequired ?? ShowSelectionRequiredDefault;
        _showPicker = showPicker ?? ShowPickerDefault;
    }

    /// <summary>
    /// With no selection the prompt is shown and Success is returned, not OperationCancelled.
    /// </summary>
    public async Task<int> ExecuteAsync(string? authToken, string[] args)
    {
        var selection = _obvaVo.GetCurrentSelection();

        if (selection is null)
        {
            _logger.LogInformation("Change Takeoff invoked with no selection — showing prompt");
            _showSelectionRequired(_obvaVo.ResolvedWindowHandle);
            return (int)ExitCode.Success;
        }

        // DIAGNOSTIC: see what ObvaVo actually handed us for the current
        // selection. If a Section is highlighted but the parent comes back null
        // (or vice versa), the classifier's inputs are wrong and we need to know.
        _logger.LogInformation(
            "Change Takeoff — selection: Guid={Guid}, ItemClass={ItemClass}, Kind={Kind}, ParentGuid={ParentGuid}, ParentClass={ParentClass}",
            selection.ItemGuid, selection.ItemClass, selection.Kind,
            selection.ParentItemGuid, selection.ParentItemClass);

        // Both toggles are seeded from the last saved preferences so the dialog opens in the
        // previous state.
        var (lastDelete, lastOnlySelectedSections) = _obvaVo.GetReassignTakeoffPreferences();
        var viewModel = new ChangeTakeoffViewModel(selection, lastDelete, lastOnlySelectedSections);

        // Existing items and templates load in the background while the
        // dialog is open; the loading flags are cleared as each source arrives.
        viewModel.IsLoadingExisting = true;
        viewModel.IsLoadingTemplates = true;
        // Folder enumeration runs on a pool thread and never faults: errors yield an empty list,
        // so t.Result in the continuation cannot throw.
        var existingTask = Task.Run(() =>
        {
            try
            {
                var nodes = _obvaVo.EnumerateTakeoffFolder(viewModel.FilterClass);
                _typeIcons.ApplyFallbackIcons(nodes);
                return nodes;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to enumerate Takeoff folder");
                return (IReadOnlyList<TakeoffNode>)Array.Empty<TakeoffNode>();
            }
        });

        var templatesTask = LoadTemplatesSafeAsync(viewModel.FilterClass);

        // Continuations run on the captured UI context so view-model updates happen on the
        // dispatcher thread; this requires ExecuteAsync to start on the UI thread.
        var existingContinuation = existingTask.ContinueWith(
            t =>
            {
                viewModel.LoadExistingItems(t.Result);
                viewModel.IsLoadingExisting = false;
            },
            TaskScheduler.FromCurrentSynchronizationContext());

        var templatesContinuation = templatesTask.ContinueWith(
            t =>
            {
                viewModel.LoadTemplates(t.Result);
                viewModel.IsLoadingTemplates = false;
            },
            TaskScheduler.FromCurrentSynchronizationContext());

        // The picker is modal and blocks here while both loads finish in the background.
        var dialogResult = _showPicker(viewModel, _obvaVo.ResolvedWindowHandle);

        // Settle the data tasks so a slow load can't outlive the command
        // (and so any exceptions get observed).
        await Task.WhenAll(existingContinuation, templatesContinuation);

        // Cancel, an unconfirmed close or no chosen node all count as cancellation, and
        // preferences are then left unchanged.
        if (dialogResult != true || !viewModel.Confirmed || viewModel.SelectedNode is null)
        {
            _logger.LogInformation("Change Takeoff cancelled");
            return (int)ExitCode.OperationCancelled;
        }

        // Persist both last-used toggle states regardless of which target was picked,
        // so the next invocation restores where the user left off.
        _obvaVo.SetReassignTakeoffPreferences(viewModel.DeleteOriginalItem, viewModel.OnlySelectedSections);

        var chosen = viewModel.SelectedNode;
        // DIAGNOSTIC: log the identity of what the user picked.
        _logger.LogInformation(
            "Change Takeoff — chose: Name={Name}, Kind={Kind}, ItemClass={ItemClass}, ItemGuid={ItemGuid}, TemplateFilePath={TemplateFilePath}",
            chosen.Name, chosen.Kind, chosen.ItemClass, chosen.ItemGuid, chosen.TemplateFilePath);

        // Read the selected-sections filter only when the user enabled it,
        // filtered to the class of the selected takeoff item.
        IReadOnlyCollection<string>? onlySectionGuids = null;
        if (viewModel.OnlySelectedSections)
        {
            // Sections are read from the live selection at this moment, filtered to the class of
            // the selected takeoff item.
            onlySectionGuids = _obvaVo.GetSelectedSectionGuids(selection.ItemClass);
            _logger.LogInformation(
                "Change Takeoff — Only Selected Sections enabled, {Count} section(s) in ObvaVo selection (filtered to parent class '{Class}')",
                onlySectionGuids.Count, selection.ItemClass);
        }

        var result = await _orchestrator.SwapAsync(
            selection, chosen, viewModel.DeleteOriginalItem, onlySectionGuids);

        // A null TemplateFilePath marks an existing folder item; a non-null one marks a template.
        var source = chosen.TemplateFilePath is not null ? "Template" : "ExistingItem";
        var kind = selection.Kind.ToString();
        if (!result.Success)
        {
            _logger.LogWarning("Change Takeoff swap failed ({Kind}): {Error}", selection.Kind, result.Error);
            _analytics.TrackEvent("Boost | Change Takeoff Error",
                new Dictionary<string, object>
                {
                    ["source"] = source,
                    ["selectionKind"] = kind,
                    ["errorMessage"] = result.Error ?? string.Empty
                },
                "belveria://boost/change-takeoff");
            _notifications.ShowError(result.Error ?? "Change Takeoff failed.");
            return (int)ExitCode.RequestFailed;
        }

        _analytics.TrackEvent("Boost | Change Takeoff",
            new Dictionary<string, object>
            {
                ["source"] = source,
                ["selectionKind"] = kind,
                ["chosenItemClass"] = chosen.ItemClass ?? string.Empty,
                ["deleteOriginal"] = viewModel.DeleteOriginalItem,
                ["onlySelectedSections"] = viewModel.OnlySelectedSections,
                ["selectedSectionCount"] = onlySectionGuids?.Count ?? 0
            },
            "belveria://boost/change-takeoff");

        var isFolderItem = chosen.TemplateFilePath is null;
        string successMsg;
        // The message reflects the mode: only-selected-sections first, then merge or copy for
        // folder items, then replace or add for templates.
        if (viewModel.OnlySelectedSections)
        {
            // Count is the number of selected sections read, not the number the swap actually
            // moved.
            successMsg = $"Moved {onlySectionGuids?.Count ?? 0} selected section(s) to '{chosen.Name}'.";
        }
        else if (isFolderItem)
        {
            successMsg = viewModel.DeleteOriginalItem
                ? $"Merged into '{chosen.Name}'."
                : $"Copied sections to '{chosen.Name}'.";
        }
        else
        {
            successMsg = viewModel.DeleteOriginalItem
                ? $"Replaced with '{chosen.Name}'."
                : $"Added '{chosen.Name}' alongside the original.";
        }
        _notifications.ShowSuccess(successMsg);
        return (int)ExitCode.Success;
    }

    /// <summary>
    /// Never throws: failures are logged and return an empty list so the continuation can read
    /// Result safely.
    /// </summary>
    private async Task<IReadOnlyList<TakeoffNode>> LoadTemplatesSafeAsync(string? filterClass)
    {
        try
        {
            // The continuation site marshals back to the UI thread, so no
            // captured context is needed here.
            var templates = await _loadTemplates(filterClass, CancellationToken.None).ConfigureAwait(false);
            _typeIcons.ApplyFallbackIcons(templates);
            return templates;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load templates");
            return Array.Empty<TakeoffNode>();
        }
    }

    private static void ShowSelectionRequiredDefault(nint ownerHandle)
    {
        var prompt = new SelectionRequiredDialog();
        prompt.SetOwnerFromHandle(ownerHandle);
        prompt.ShowDialog();
    }

    private static bool? ShowPickerDefault(ChangeTakeoffViewModel viewModel, nint ownerHandle)
    {
        var picker = new ChangeTakeoffDialog
        {
            DataContext = viewModel
        };
        picker.SetOwnerFromHandle(ownerHandle);
        return picker.ShowDialog();
    }
}
