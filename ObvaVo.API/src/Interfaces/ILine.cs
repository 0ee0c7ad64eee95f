/*
 * Describes a line by its two end points, either of which may be null.
 */
namespace ObvaVo.API.Interfaces
{
    public interface ILine
    {
        IPoint? Point1 { get; }

        IPoint? Point2 { get; }
    }
}
