/*
 * Holds a selected takeoff item's guid, class and selection kind, plus an optional parent guid and
 * class.
 */
namespace ObvaVo.AITools.App.Models
{
    public record SelectedTakeoffItem(string ItemGuid, string ItemClass, SelectionKind Kind, string? ParentItemGuid, string? ParentItemClass);
}
