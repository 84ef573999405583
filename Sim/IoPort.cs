namespace Perimeter.Sim
{
    /// <summary>
    /// One I/O port of a structure at a rotation: the cell offset from the anchor, the side it
    /// faces (0..3) and whether items enter (true) or leave (false) through it.
    /// </summary>
    public readonly struct IoPort
    {
        public readonly int Dx;
        public readonly int Dy;
        public readonly int Side;
        public readonly bool Input;

        public IoPort(int x, int y, int side, bool input)
        {
            Dx = x;
            Dy = y;
            Side = side;
            Input = input;
        }
    }
}
