namespace ObvaVo.API.Interfaces
{
    /// <summary>
    /// Represents a 2D point in drawing coordinates.
    /// </summary>
    public interface IPoint
    {
        /// <summary>
        /// Gets or sets the X coordinate.
        /// </summary>
        double X { get; set; }

        /// <summary>
        /// Gets or sets the Y coordinate.
        /// </summary>
        double Y { get; set; }
    }
}
