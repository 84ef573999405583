using UnityEngine;

namespace Perimeter.Client.Structures
{
    // The surface a run's modules stand on: a plane fitted through ground
    // samples around a cell. Ground is sampled half a cell off the given
    // position, so integer coordinates are cell edges and half-integers
    // cell centres.
    public static class RunPlane
    {
        public static float GroundAtWorld(float wx, float wz)
        {
            // The half-cell shift makes integer coordinates fall on cell edges.
            return World.HeightAt(wx - 0.5f, wz - 0.5f);
        }

        // The fit through cell (x,y): ground at the four side midpoints,
        // centred over the cell's centre (x+1/2, y+1/2).
        public static void Fit(int x, int y, out float planeY, out float dydx, out float dydz)
        {
            // a and b are the west and east midpoints, c and d the south and north ones, one cell
            // apart, so each difference is a slope per unit.
            var a = GroundAtWorld(x, y + 0.5f);
            var b = GroundAtWorld(x + 1, y + 0.5f);
            var c = GroundAtWorld(x + 0.5f, y);
            var d = GroundAtWorld(x + 0.5f, y + 1);
            // Example: a=1, b=3, c=2, d=2 give planeY 2, dydx 2 and dydz 0.
            planeY = (a + b + c + d) * 0.25f;
            dydx = b - a;
            dydz = d - c;
        }

        public static float HeightOnPlane(float planeY, float dydx, float dydz,
            int cx, int cy, float wx, float wz)
        {
            // Example: with planeY 2 and dydx 2, a point a quarter cell east of the centre stands
            // at 2.5.
            return planeY + dydx * (wx - (cx + 0.5f)) + dydz * (wz - (cy + 0.5f));
        }

        // A piece's matrix: turned by steps quarter turns, sheared to the
        // plane's slope and raised to the plane plus lift.
        public static Matrix4x4 PieceMatrix(int x, int y, int steps,
            float planeY, float dydx, float dydz, float lift = 0f)
        {
            var angle = -steps * (Mathf.PI / 2f);
            var c = Mathf.Cos(angle);
            var s = Mathf.Sin(angle);
            var cx = x + 0.5f;
            var cy = y + 0.5f;
            return new Matrix4x4
            {
                m00 = c,                m01 = 0f, m02 = -s,                    m03 = -cx,
                m10 = -(dydx * c - dydz * s), m11 = 1f, m12 = dydx * s + dydz * c,   m13 = planeY + lift,
                m20 = s,                m21 = 0f, m22 = c,                     m23 = cy,
                m30 = 0f,               m31 = 0f, m32 = 0f,                    m33 = 1f,
            };
        }

    }
}
