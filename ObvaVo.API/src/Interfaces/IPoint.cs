namespace ObvaVo.API.Interfaces;

/// <summary>
/// Represents a point with X and Y coordinates in ObvaVo
/// </summary>
public interface IPoint
{
    /// <summary>
    /// Gets or sets the X coordinate
    /// </summary>
    double X { get; set; }
    
    /// <summary>
    /// Gets or sets the Y coordinate
    /// </summary>
    double Y { get; set; }
}
