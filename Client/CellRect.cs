namespace Perimeter.Client
{
    /// <summary>A rectangle of map cells, bounds inclusive on every side.</summary>
    public struct CellRect
    {
        public int MinX, MinY, MaxX, MaxY;
    }
}
