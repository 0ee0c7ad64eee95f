namespace ObvaVo.AITools.App.ViewModels;

/// <summary>
/// ObvaVo Symbol highlighter shapes (per SDK 24.1.0.17 LP_SYMBOL constants).
/// User picks at top of the Bookmark Generator workflow modal.
/// </summary>
public enum HighlighterShape
{
    /// <summary>
    /// Box, Tag and TrafficCone do not share their SDK constant names (SQUARE, PRICE_TAG, CONE), so
    /// mapping by enum name alone would miss them.
    /// </summary>
    Box,        // SQUARE
    Arrow,      // ARROW
    Circle,     // CIRCLE
    Triangle,   // TRIANGLE
    Star,       // STAR
    Diamond,    // DIAMOND (vertical/horizontal rotated 90° per compass direction)
    Shield,     // SHIELD (same 90° rotation as Diamond)
    Plus,       // PLUS
    Tag,        // PRICE_TAG (same 90° rotation as Diamond)
    Flag,       // FLAG
    TrafficCone // CONE
}
