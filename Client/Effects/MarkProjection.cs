using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects;

public static class MarkProjection
{
    /// <summary>Float stride of a working-polygon vertex: xyz followed by the UV it was cut with, so
    /// a split edge can compute its UV by interpolating along the cut rather than recomputing.</summary>
    private const int Stride = 5;
    /// <summary>
    /// Shared by every call, so projection must not run on two threads at once. Clipping by four
    /// edges adds at most one vertex per edge, so at most 7 of the 9 slots are used.
    /// </summary>
    private static float[] polyIn = new float[9 * Stride];
    private static float[] polyOut = new float[9 * Stride];

    private static void Uv(in ProjectionRect rect, float c, float s, Vector3 p, out float u, out float v)
    {
        // x is negated, so CentreX is in mirrored x. The point is rotated by yaw and scaled so the
        // centre maps to (0.5, 0.5); with yaw 0 and Width 4, a = 2 gives u = 1.
        float a = -p.x - rect.CentreX;
        float b = p.z - rect.CentreZ;
        u = (a * c - b * s) / rect.Width + 0.5f;
        v = 0.5f + (a * s + b * c) / rect.Length;
    }

    /// <summary>Projects one triangle onto the rectangle's unit square, clipping it to that square.</summary>
    public static void ProjectTriangle(in ProjectionRect rect, Vector3 a, Vector3 b, Vector3 c,
        float minNormalY, float lift, List<Vector3> positions, List<Vector2> uvs)
    {
        Vector3 n = Vector3.Cross(b - a, c - a);
        float mag = n.magnitude;
        // n.y / mag is the cosine of the face's tilt from up. 0.5 drops zero-area triangles, faces
        // steeper than 60 degrees and faces whose winding points down.
        if (mag < 1e-12f || n.y / mag < minNormalY) return;
        float cos = Mathf.Cos(rect.Yaw);
        float sin = Mathf.Sin(rect.Yaw);
        Uv(rect, cos, sin, a, out float au, out float av);
        Uv(rect, cos, sin, b, out float bu, out float bv);
        Uv(rect, cos, sin, c, out float cu, out float cv);
        // Outside the unit square entirely on any one side: no work.
        if ((au < 0f && bu < 0f && cu < 0f) || (au > 1f && bu > 1f && cu > 1f)
            || (av < 0f && bv < 0f && cv < 0f) || (av > 1f && bv > 1f && cv > 1f)) return;
        var lifted = new Vector3(0f, lift, 0f);
        if (au >= 0f && au <= 1f && bu >= 0f && bu <= 1f && cu >= 0f && cu <= 1f
            && av >= 0f && av <= 1f && bv >= 0f && bv <= 1f && cv >= 0f && cv <= 1f)
        {
            positions.Add(a + lifted); positions.Add(b + lifted); positions.Add(c + lifted);
            uvs.Add(new Vector2(au, av)); uvs.Add(new Vector2(bu, bv)); uvs.Add(new Vector2(cu, cv));
            return;
        }

        Set(polyIn, 0, a, au, av); Set(polyIn, 1, b, bu, bv); Set(polyIn, 2, c, cu, cv);
        int count = 3;
        for (int edge = 0; edge < 4; edge++)
        {
            count = ClipEdge(count, edge);
            // Fewer than three vertices means the triangle only touched this edge or lay outside
            // it.
            if (count < 3) return;
        }
        // The clipped polygon stays convex, so a fan from vertex 0 covers it: 7 vertices give 5
        // triangles.
        for (int i = 1; i + 1 < count; i++)
        {
            Emit(0, lift, positions, uvs);
            Emit(i, lift, positions, uvs);
            Emit(i + 1, lift, positions, uvs);
        }
    }

    private static void Set(float[] poly, int i, Vector3 p, float u, float v)
    {
        int k = i * Stride;
        poly[k] = p.x; poly[k + 1] = p.y; poly[k + 2] = p.z; poly[k + 3] = u; poly[k + 4] = v;
    }

    private static void Emit(int i, float lift, List<Vector3> positions, List<Vector2> uvs)
    {
        int k = i * Stride;
        positions.Add(new Vector3(polyIn[k], polyIn[k + 1] + lift, polyIn[k + 2]));
        uvs.Add(new Vector2(polyIn[k + 3], polyIn[k + 4]));
    }

    /// <summary>Signed distance of one working-polygon vertex from a unit-square edge (0 left, 1 right,
    /// 2 bottom, 3 top): positive inside.</summary>
    private static float EdgeDistance(float[] poly, int i, int edge)
    {
        float u = poly[i * Stride + 3];
        float v = poly[i * Stride + 4];
        return edge switch { 0 => u, 1 => 1f - u, 2 => v, _ => 1f - v };
    }

    /// <summary>Sutherland-Hodgman against one unit-square edge, swapping buffers as it goes; a split
    /// edge's attributes (the persistent UV above all) come from interpolating along that edge.</summary>
    private static int ClipEdge(int count, int edge)
    {
        int n = 0;
        for (int i = 0; i < count; i++)
        {
            int next = (i + 1) % count;
            float d0 = EdgeDistance(polyIn, i, edge);
            float d1 = EdgeDistance(polyIn, next, edge);
            if (d0 >= 0f) { for (int k = 0; k < Stride; k++) { polyOut[n * Stride + k] = polyIn[i * Stride + k]; } n++; }
            if ((d0 >= 0f) != (d1 >= 0f))
            {
                // The signs differ, so d0 - d1 is never zero and t lies in [0, 1]; d0 = 0.2 and d1
                // = -0.6 give t = 0.25.
                float t = d0 / (d0 - d1);
                for (int k = 0; k < Stride; k++)
                {
                    float va = polyIn[i * Stride + k];
                    polyOut[n * Stride + k] = va + (polyIn[next * Stride + k] - va) * t;
                }
                n++;
            }
        }
        (polyIn, polyOut) = (polyOut, polyIn);
        return n;
    }
}
