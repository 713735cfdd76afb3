namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A feature's geometry; Coordinates is a Position for a point and a list of them for a line.
    /// </summary>
    public interface IGeometry
    {
        object Coordinates { get; }
    }
}
