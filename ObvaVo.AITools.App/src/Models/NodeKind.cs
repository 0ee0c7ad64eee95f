namespace ObvaVo.AITools.App.Models;

/// <summary>Kind of a node in the takeoff tree.</summary>
public enum NodeKind
{
    /// <summary>
    /// Folder is value 0, so a NodeKind that was never set reads as Folder.
    /// </summary>
    Folder,
    Item
}
