namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// User-facing size levels for resulting highlighter shapes (Small/Medium/Large).
/// </summary>
public enum HighlighterSize
{
    /// <summary>
    /// Small is value 0, so a HighlighterSize that was never set reads as Small.
    /// </summary>
    Small,
    Medium,
    Large
}
