namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A point geometry; its Coordinates is its Position.
    /// </summary>
    public class Point : IGeometry
    {
        private Position _position;

        public object Coordinates
        {
            get { return _position; }
        }

        public Point(Position position)
        {
            _position = position;
        }
    }
}
