using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A line geometry; its Coordinates is the list of its positions, empty when created and
    /// filled by the caller in order.
    /// </summary>
    public class LineString : IGeometry
    {
        private List<Position> _positions;

        public object Coordinates
        {
            get { return _positions; }
        }

        public LineString()
        {
            _positions = new List<Position>();
        }
    }
}
