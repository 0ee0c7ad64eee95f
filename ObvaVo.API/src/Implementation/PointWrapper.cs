/*
 * Exposes a possibly null dynamic COM object as an IPoint, passing X and Y reads and writes
 * straight through to it.
 */
using ObvaVo.API.Interfaces;

namespace ObvaVo.API.Implementation;

/// <summary>
/// Wrapper implementation for a point COM object
/// </summary>
internal class PointWrapper : IPoint
{
    private readonly dynamic? _comObject;

    public PointWrapper(dynamic? comObject)
    {
        _comObject = comObject;
    }

    public double X
    {
        // With no COM object this reads 0.0; otherwise the object's value is cast to double at run
        // time, and Y works the same way.
        get => (double)(_comObject?.X ?? 0.0);
        set
        {
            // Without a COM object, writes are silently dropped.
            if (_comObject != null)
            {
                _comObject.X = value;
            }
        }
    }

    public double Y
    {
        get => (double)(_comObject?.Y ?? 0.0);
        set
        {
            if (_comObject != null)
            {
                _comObject.Y = value;
            }
        }
    }
}
