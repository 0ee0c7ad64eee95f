namespace ObvaVo.AITools.App.Models;

/// <summary>Whether the current selection is a takeoff item or a section.</summary>
public enum SelectionKind
{
    /// <summary>
    /// Item is value 0, so a SelectionKind that was never set reads as Item.
    /// </summary>
    Item,
    Section
}
