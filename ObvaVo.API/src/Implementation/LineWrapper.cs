/*
 * Presents a late-bound COM line as an ILine, fetching both endpoints once through dynamic
 * dispatch and wrapping each in a PointWrapper.
 */
using ObvaVo.API.Interfaces;

namespace ObvaVo.API.Implementation
{
    internal class LineWrapper : ILine
    {
        private readonly object _comObject;
        private readonly IPoint _point1;
        private readonly IPoint _point2;

        public LineWrapper(object comObject)
        {
            _comObject = comObject;
            // A null comObject makes the conditional access yield null, so PointWrapper receives
            // null instead of this constructor throwing.
            _point1 = new PointWrapper(((dynamic)_comObject)?.Point1);
            _point2 = new PointWrapper(((dynamic)_comObject)?.Point2);
        }

        public IPoint Point1 => _point1;

        public IPoint Point2 => _point2;
    }
}
