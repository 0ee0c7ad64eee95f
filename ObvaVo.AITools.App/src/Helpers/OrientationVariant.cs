namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Identifies an orientation variant of an image: one of the rotations
/// or one of the horizontal/vertical flips.
/// </summary>
internal enum OrientationVariant
{
    /// <summary>
    /// Values 0 to 3 are quarter turns, so the value times 90 gives degrees (Rotate270 is 3 × 90).
    /// Values 4 and 5 are flips, not angles.
    /// </summary>
    Rotate0 = 0,
    Rotate90 = 1,
    Rotate180 = 2,
    Rotate270 = 3,
    FlipHorizontal = 4,
    FlipVertical = 5,
}
