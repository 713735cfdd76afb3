/*
 * Holds an X/Y pair that is set once by the constructor and has no setters. The tests compare
 * these doubles exactly with values read from the file.
 */
namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A planar coordinate pair.
    /// </summary>
    public class Position
    {
        private double _x;
        private double _y;

        public double X
        {
            get { return _x; }
        }

        public double Y
        {
            get { return _y; }
        }

        public Position(double x, double y)
        {
            _x = x;
            _y = y;
        }
    }
}
