using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>Outcome of a Change Takeoff swap; <see cref="Error"/> is the text shown to the user.</summary>
public sealed record ChangeTakeoffResult(bool Success, string? Error = null);

/// <summary>
/// Moves or copies the sections of the selected takeoff item to the item chosen in the Change
/// Takeoff dialog: an existing item of the job, or a new item made from a template beside the
/// original. All writes share one change group so a single undo reverts the whole swap.
/// </summary>
public class ChangeTakeoffOrchestrator
{
    private readonly IObvaVoService _obvaVo;
    private readonly IObvaVoTransactions _transactions;
    private readonly ILogger<ChangeTakeoffOrchestrator> _logger;

    public ChangeTakeoffOrchestrator(
        IObvaVoService obvaVo,
        IObvaVoTransactions transactions,
        ILogger<ChangeTakeoffOrchestrator>? logger = null)
    {
        _obvaVo = obvaVo;
        _transactions = transactions;
        _logger = logger ?? NullLogger<ChangeTakeoffOrchestrator>.Instance;
    }

    /// <summary>
    /// With <paramref name="onlySectionGuids"/> those sections are moved (copied, then removed
    /// from their item). Otherwise all sections of the selected item are copied, and with
    /// <paramref name="deleteOriginalItem"/> the original is deleted: a new item from a template
    /// takes its other children first, while merging into an existing item carries the sections only.
    /// The selected item itself is refused as the target.
    /// </summary>
    public Task<ChangeTakeoffResult> SwapAsync(
        SelectedTakeoffItem selection,
        TakeoffNode chosen,
        bool deleteOriginalItem,
        IReadOnlyCollection<string>? onlySectionGuids)
    {
        var fromTemplate = chosen.TemplateFilePath is not null;

        // Both ends are checked before anything is written: the job may have changed while the
        // dialog was open, and a failed swap must leave it as it was.
        if (!_obvaVo.TryResolveItem(selection.ItemGuid))
        {
            return Task.FromResult(new ChangeTakeoffResult(false, "The selected takeoff item no longer exists."));
        }

        if (!fromTemplate && (chosen.ItemGuid is null || !_obvaVo.TryResolveItem(chosen.ItemGuid)))
        {
            return Task.FromResult(new ChangeTakeoffResult(false, $"'{chosen.Name}' no longer exists in this job."));
        }

        // Into itself, its sections would be doubled, or the item deleted with "delete original".
        if (!fromTemplate && string.Equals(chosen.ItemGuid!.Trim('{', '}'), selection.ItemGuid.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new ChangeTakeoffResult(false, $"'{chosen.Name}' is the item being changed; choose another item."));
        }

        try
        {
            using (_transactions.Begin("Change Takeoff", "Updating the drawing, one moment please…"))
            {
                return Task.FromResult(Swap(selection, chosen, fromTemplate, deleteOriginalItem, onlySectionGuids));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Change Takeoff swap of {Source} to '{Target}' failed", selection.ItemGuid, chosen.Name);
            return Task.FromResult(new ChangeTakeoffResult(false, $"Change Takeoff failed: {ex.Message}"));
        }
    }

    private ChangeTakeoffResult Swap(
        SelectedTakeoffItem selection,
        TakeoffNode chosen,
        bool fromTemplate,
        bool deleteOriginalItem,
        IReadOnlyCollection<string>? onlySectionGuids)
    {
        var sourceGuid = selection.ItemGuid;
        string targetGuid;
        if (fromTemplate)
        {
            // The new item goes beside the original, in the same folder.
            var parentGuid = _obvaVo.GetItemParentGuid(sourceGuid);
            var created = parentGuid is null
                ? null
                : _obvaVo.CreateItemFromTemplate(chosen.TemplateFilePath, parentGuid, chosen.ItemClass ?? selection.ItemClass, chosen.Name);
            if (string.IsNullOrEmpty(created))
            {
                return new ChangeTakeoffResult(false, $"Could not create '{chosen.Name}' from the template.");
            }
            targetGuid = created;
        }
        else
        {
            targetGuid = chosen.ItemGuid!;
        }

        var copied = onlySectionGuids is not null
            ? _obvaVo.ReplicateSectionsByGuids(onlySectionGuids, targetGuid)
            : _obvaVo.ReplicateSectionsFromItem(sourceGuid, targetGuid);
        // The original's other children would be lost with it, so they follow it into the new
        // item first; merging into an existing item takes the sections only.
        if (copied >= 0 && fromTemplate && onlySectionGuids is null && deleteOriginalItem)
        {
            copied = _obvaVo.CopyNonSectionChildren(sourceGuid, targetGuid);
        }

        if (copied < 0)
        {
            // A half-made item from the template is not left behind; the original is untouched.
            if (fromTemplate) _obvaVo.DeleteItem(targetGuid);
            return new ChangeTakeoffResult(false, $"Could not copy the sections to '{chosen.Name}'.");
        }

        if (onlySectionGuids is not null)
        {
            foreach (var sectionGuid in onlySectionGuids) _obvaVo.DeleteItem(sectionGuid);
        }
        else if (deleteOriginalItem)
        {
            _obvaVo.DeleteItem(sourceGuid);
        }

        _logger.LogInformation(
            "Change Takeoff: {Source} -> {Target} ({Mode}), deleteOriginal={Delete}",
            sourceGuid, targetGuid, fromTemplate ? "template" : "existing item", deleteOriginalItem);
        return new ChangeTakeoffResult(true);
    }
}
