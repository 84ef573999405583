/*
 * Turns world positions into rotated minimap pixels and back, builds the minimap's vector meshes,
 * and turns pointer input on the map into camera and order calls. MinimapMath holds the shared
 * geometry: the forward projection PointX/PointY and its inverse ToWorld, the edge overlays, the
 * blip pulse and segment clipping. MinimapMesh collects vertices and indices during a repaint.
 * Each primitive reserves room first and is dropped whole if it would cross the 65535-vertex
 * ceiling, and Write then copies the result into a UI Toolkit MeshGenerationContext. MinimapChrome
 * uses that mesh to paint the static background. MinimapPanel mounts the chrome, canvas and north
 * label, refreshes the feed each Frame, routes pointer down/move/up through the canvas's
 * LocalToWorld and the world checks here, and adds the frame's Stopwatch ticks to MinimapCost.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{

/// <summary>Pure geometry and overlay motion for the field-wide minimap.</summary>
public static class MinimapMath
{
    /// <summary>The authored square map and the default steady field view.</summary>
    public const float MapPx = 226f;
    /// <summary>
    /// DefaultRotation is π/4 radians (45°), returned whenever the field orientation is unknown or
    /// has no direction.
    /// </summary>
    public const float DefaultRotation = 0.78539816f;
    /// <summary>
    /// Used both as the gap Clamp leaves below mapSize and as the shortest segment Line will draw.
    /// </summary>
    public const float WorldEpsilon = 0.0001f;
    /// <summary>
    /// Drag threshold in world units: a drag move under this on both axes sends no new jump.
    /// </summary>
    public const float DragEpsilonTiles = 0.05f;

    /// <summary>
    /// Wedge opacity range: any positive pressure starts at 0.10 and reaches 0.40 at pressure 1.
    /// The pixel sizes below are authored for the 226 px map and scaled by mapPx / MapPx.
    /// </summary>
    public const float WedgeMinAlpha = 0.10f;
    public const float WedgeMaxAlpha = 0.40f;
    public const float WedgeSpanPx = 64f;
    public const float WedgeDepthPx = 56f;
    public const float ChevronMainPx = 14f;
    public const float ChevronSecondaryPx = 9f;
    public const float ChevronMainStrokePx = 3f;
    public const float ChevronSecondaryStrokePx = 2f;
    public const float ChevronInsetPx = 16f;
    /// <summary>
    /// One blip cycle lasts 1100 ms, fading from full opacity down to 0.25 and back.
    /// </summary>
    public const float BlipPeriodMs = 1100f;
    public const float BlipMinAlpha = 0.25f;

    /// <summary>√(0.5) -- an isometric quad is √2 × the raw owner transform.</summary>
    public static readonly float Fit = (float)Math.Sqrt(0.5);

    /// <summary>Steady field rotation derived onto the HUD CSS rotation direction.</summary>
    public static float ViewRotation(float[] quad, bool known)
    {
        if (!known)
        {
            return DefaultRotation;
        }
        // The quad is four (x, y) points; flow runs from the midpoint of points 2–3 to the
        // midpoint of points 0–1.
        var flowX = (quad[0] + quad[2]) / 2f - (quad[4] + quad[6]) / 2f;
        var flowY = (quad[1] + quad[3]) / 2f - (quad[5] + quad[7]) / 2f;
        // A zero flow has no direction, so it falls back to the default instead of using atan2(0,
        // 0).
        if (flowX == 0f && flowY == 0f)
        {
            return DefaultRotation;
        }
        // Turns the flow to point up: flow along +x (atan2 0) gives −π/2, and flow along −y (atan2
        // −π/2) gives 0.
        return (float)(-Math.PI / 2d - Math.Atan2(flowY, flowX));
    }

    /// <summary>
    /// Scales world to map pixels, moves the origin to the map centre, rotates by (cos, sin),
    /// shrinks by Fit and moves back. With mapSize 100, mapPx 226 and 45°, world (0, 0) becomes
    /// local (−113, −113) and rotates to (0, −159.8). After Fit it lands at (113, 0), the top
    /// midpoint, so the rotated square's corners touch the box edges.
    /// </summary>
    public static float PointX(
        float worldX,
        float worldY,
        float mapSize,
        float mapPx,
        float cos,
        float sin)
    {
        var lx = worldX / mapSize * mapPx - mapPx / 2f;
        var ly = worldY / mapSize * mapPx - mapPx / 2f;
        return mapPx / 2f + (lx * cos - ly * sin) * Fit;
    }

    /// <summary>
    /// Same projection as PointX, returning the y component; pass the same cos and sin to both for
    /// one consistent point.
    /// </summary>
    public static float PointY(
        float worldX,
        float worldY,
        float mapSize,
        float mapPx,
        float cos,
        float sin)
    {
        var lx = worldX / mapSize * mapPx - mapPx / 2f;
        var ly = worldY / mapSize * mapPx - mapPx / 2f;
        return mapPx / 2f + (lx * sin + ly * cos) * Fit;
    }

    /// <summary>
    /// Inverse of PointX/PointY: undoes Fit, rotates by the transpose (the negative angle), then
    /// rescales pixels to world units. It round-trips only when cos² + sin² = 1 and mapPx matches.
    /// Box corners outside the rotated field come back outside [0, mapSize), which InWorld rejects.
    /// </summary>
    public static void ToWorld(
        float mapX,
        float mapY,
        float mapSize,
        float mapPx,
        float cos,
        float sin,
        out float worldX,
        out float worldY)
    {
        var dx = (mapX - mapPx / 2f) / Fit;
        var dy = (mapY - mapPx / 2f) / Fit;
        var lx = dx * cos + dy * sin;
        var ly = -dx * sin + dy * cos;
        worldX = (lx + mapPx / 2f) / mapPx * mapSize;
        worldY = (ly + mapPx / 2f) / mapPx * mapSize;
    }

    /// <summary>
    /// Half-open on the upper side: a point exactly at mapSize is outside.
    /// </summary>
    public static bool InWorld(float worldX, float worldY, float mapSize)
    {
        return worldX >= 0f && worldY >= 0f && worldX < mapSize && worldY < mapSize;
    }

    /// <summary>
    /// Pins each axis into [0, mapSize − WorldEpsilon], so for any mapSize above WorldEpsilon the
    /// result passes InWorld. With mapSize 100 the ceiling is 99.9999.
    /// </summary>
    public static void Clamp(ref float worldX, ref float worldY, float mapSize)
    {
        var max = mapSize - WorldEpsilon;
        worldX = Math.Min(max, Math.Max(0f, worldX));
        worldY = Math.Min(max, Math.Max(0f, worldY));
    }

    public static float WedgeAlpha(float pressure)
    {
        // The negated test also sends NaN to 0, leaving the wedge invisible.
        if (!(pressure > 0f))
        {
            return 0f;
        }
        // Pressure above 1 saturates: 0.5 gives 0.10 + 0.30 × 0.5 = 0.25, and 3 gives 0.40.
        var fraction = Math.Min(1f, pressure);
        return WedgeMinAlpha + (WedgeMaxAlpha - WedgeMinAlpha) * fraction;
    }

    /// <summary>
    /// Box and gradient axis for one edge's wedge in canvas pixels (y down): edge 1 right, 2
    /// bottom, 3 left, and 0 or any other value top. The box is span long along the edge, centred
    /// on its midpoint, and depth deep; from is the edge midpoint and to the inner end. At mapPx
    /// 226, edge 1 gives x 170, y 81, 56 × 64, from (226, 113) to (170, 113).
    /// </summary>
    public static void WedgeRect(
        int edge,
        float mapPx,
        out float x,
        out float y,
        out float width,
        out float height,
        out float fromX,
        out float fromY,
        out float toX,
        out float toY)
    {
        var scale = mapPx / MapPx;
        var span = WedgeSpanPx * scale;
        var depth = WedgeDepthPx * scale;
        var mid = mapPx / 2f;
        var start = mid - span / 2f;
        switch (edge)
        {
            case 1:
                x = mapPx - depth;
                y = start;
                width = depth;
                height = span;
                fromX = mapPx;
                fromY = mid;
                toX = mapPx - depth;
                toY = mid;
                break;
            case 2:
                x = start;
                y = mapPx - depth;
                width = span;
                height = depth;
                fromX = mid;
                fromY = mapPx;
                toX = mid;
                toY = mapPx - depth;
                break;
            case 3:
                x = 0f;
                y = start;
                width = depth;
                height = span;
                fromX = 0f;
                fromY = mid;
                toX = depth;
                toY = mid;
                break;
            default:
                x = start;
                y = 0f;
                width = span;
                height = depth;
                fromX = mid;
                fromY = 0f;
                toX = mid;
                toY = depth;
                break;
        }
    }

    /// <summary>
    /// Three corner points of an open chevron in canvas pixels, plus the scaled stroke width for
    /// its two legs.
    /// </summary>
    public struct Chevron
    {
        public float ApexX, ApexY;
        public float LeftX, LeftY;
        public float RightX, RightY;
        public float StrokePx;
    }

    /// <summary>A 90° isoceles arrow on the local edge midpoint, pointing inward.</summary>
    public static Chevron InboundChevron(int edge, float mapPx, bool main)
    {
        var scale = mapPx / MapPx;
        var size = (main ? ChevronMainPx : ChevronSecondaryPx) * scale;
        var stroke = (main ? ChevronMainStrokePx : ChevronSecondaryStrokePx) * scale;
        var inset = ChevronInsetPx * scale;
        var mid = mapPx / 2f;
        // half ≈ size / √2, so each leg from apex to tip is about size long and the legs meet at
        // 90°.
        var half = size * 0.7f;
        var chevron = new Chevron { StrokePx = stroke };
        // The apex sits inset from the edge and both tips sit half further toward it, so the point
        // faces the centre. Edge numbering matches WedgeRect. A main chevron on edge 3 at 226 px
        // has apex (16, 113) and tips (6.2, 103.2) and (6.2, 122.8).
        switch (edge)
        {
            case 1:
                chevron.ApexX = mapPx - inset;
                chevron.ApexY = mid;
                chevron.LeftX = mapPx - inset + half;
                chevron.LeftY = mid - half;
                chevron.RightX = mapPx - inset + half;
                chevron.RightY = mid + half;
                break;
            case 2:
                chevron.ApexX = mid;
                chevron.ApexY = mapPx - inset;
                chevron.LeftX = mid - half;
                chevron.LeftY = mapPx - inset + half;
                chevron.RightX = mid + half;
                chevron.RightY = mapPx - inset + half;
                break;
            case 3:
                chevron.ApexX = inset;
                chevron.ApexY = mid;
                chevron.LeftX = inset - half;
                chevron.LeftY = mid - half;
                chevron.RightX = inset - half;
                chevron.RightY = mid + half;
                break;
            default:
                chevron.ApexX = mid;
                chevron.ApexY = inset;
                chevron.LeftX = mid - half;
                chevron.LeftY = inset - half;
                chevron.RightX = mid + half;
                chevron.RightY = inset - half;
                break;
        }
        return chevron;
    }

    /// <summary>Triangle <c>1.1s</c> pulse: 25%-100%, linear both ways.</summary>
    public static float BlipAlpha(double nowMs)
    {
        // C# % keeps the sign of nowMs, so a negative time gives a negative phase; the next step
        // wraps it into [0, 1).
        var phase = nowMs % BlipPeriodMs / BlipPeriodMs;
        if (phase < 0d)
        {
            phase += 1d;
        }
        // rise goes 0→1→0 across the cycle, so alpha is 1 at phase 0 and 0.25 at phase 0.5. nowMs
        // 275 gives phase 0.25, rise 0.5, alpha 1 − 0.75 × 0.5 = 0.625.
        var rise = phase < 0.5 ? phase * 2d : (1d - phase) * 2d;
        return (float)(1d - (1d - BlipMinAlpha) * rise);
    }

    /// <summary>
    /// Liang-Barsky clip against an axis-aligned map. Returns false when the segment lies wholly
    /// outside.
    /// </summary>
    public static bool ClipToMap(ref float x0, ref float y0, ref float x1, ref float y1, float size)
    {
        // The segment is x0 + t·dx for t in [0, 1]. Each ClipEdge call narrows [t0, t1] against
        // one side of the square 0..size, and an emptied interval rejects the segment.
        var dx = x1 - x0;
        var dy = y1 - y0;
        float t0 = 0f;
        float t1 = 1f;
        if (!ClipEdge(-dx, x0, ref t0, ref t1)) return false;
        if (!ClipEdge(dx, size - x0, ref t0, ref t1)) return false;
        if (!ClipEdge(-dy, y0, ref t0, ref t1)) return false;
        if (!ClipEdge(dy, size - y0, ref t0, ref t1)) return false;
        // The originals are kept because x0 and y0 are overwritten before the far end is computed
        // from them. With size 100, (−50, 50)→(50, 50) raises t0 to 0.5 on the left side and
        // becomes (0, 50)→(50, 50).
        var ox = x0;
        var oy = y0;
        x0 = ox + t0 * dx;
        y0 = oy + t0 * dy;
        x1 = ox + t1 * dx;
        y1 = oy + t1 * dy;
        return true;
    }

    /// <summary>
    /// p is how fast the segment moves toward the outside of this side, and q is the inside margin
    /// at t = 0. p zero means parallel: the segment is kept only if the start is inside, boundary
    /// included. Negative p means entering, so r can only raise t0; positive p means leaving, so r
    /// can only lower t1.
    /// </summary>
    private static bool ClipEdge(float p, float q, ref float t0, ref float t1)
    {
        if (p == 0f)
        {
            return q >= 0f;
        }
        var r = q / p;
        if (p < 0f)
        {
            if (r > t1) return false;
            if (r > t0) t0 = r;
        }
        else
        {
            if (r < t0) return false;
            if (r < t1) t1 = r;
        }
        return true;
    }
}

/// <summary>
/// One growable vertex/index accumulator. Capacity is kept and a clear is zero allocation, so a
/// still frame pays nothing; growth doubles only when an add would overflow.
/// </summary>
internal sealed class MinimapMesh
{
    /// <summary>
    /// Indices are stored as ushort, so the vertex count is held to 65535 and every index fits.
    /// </summary>
    public const int MaxVertices = 65535;

    /// <summary>
    /// Parallel arrays: positions, tints and uvs are resized together and share one length, while
    /// indices grow on their own.
    /// </summary>
    private Vector3[] positions = new Vector3[1024];
    private Color32[] tints = new Color32[1024];
    private Vector2[] uvs = new Vector2[1024];
    private ushort[] indices = new ushort[2048];

    /// <summary>
    /// Counts of used entries. Vertex and Triangle write at these positions without bounds checks,
    /// so each primitive calls Reserve first.
    /// </summary>
    public int VertexCount;
    public int IndexCount;

    /// <summary>
    /// Entries past the counts are left in place; Write reads only up to the counts, so they are
    /// never drawn.
    /// </summary>
    public void Clear()
    {
        VertexCount = 0;
        IndexCount = 0;
    }

    /// <summary>False (writes nothing) when the whole primitive would cross 65 535.</summary>
    public bool Reserve(int vertices, int indexCount)
    {
        // Checks against the ceiling, not the capacity. A primitive that would cross it is refused
        // whole, and the caller then draws nothing rather than a partial shape.
        if (VertexCount + vertices > MaxVertices)
        {
            return false;
        }
        if (VertexCount + vertices > positions.Length)
        {
            // Doubles vertex capacity but never beyond MaxVertices, and a request larger than
            // double wins. At 1020 used of 1024, reserving 8 resizes to max(2048, 1028) = 2048.
            var next = Math.Min(MaxVertices, Math.Max(positions.Length * 2, VertexCount + vertices));
            Array.Resize(ref positions, next);
            Array.Resize(ref tints, next);
            Array.Resize(ref uvs, next);
        }
        if (IndexCount + indexCount > indices.Length)
        {
            // The index array has no ceiling of its own; it doubles or jumps straight to the exact
            // need.
            Array.Resize(ref indices, Math.Max(indices.Length * 2, IndexCount + indexCount));
        }
        return true;
    }

    /// <summary>
    /// Appends one vertex at the UI near plane and returns its index for Triangle calls; u and v
    /// default to 0 and are remapped in Write.
    /// </summary>
    public int Vertex(float x, float y, Color32 tint, float u = 0f, float v = 0f)
    {
        positions[VertexCount] = new Vector3(x, y, UnityEngine.UIElements.Vertex.nearZ);
        tints[VertexCount] = tint;
        uvs[VertexCount] = new Vector2(u, v);
        return VertexCount++;
    }

    /// <summary>
    /// Indices are narrowed to ushort without checks; the vertex ceiling in Reserve keeps them in
    /// range.
    /// </summary>
    public void Triangle(int a, int b, int c)
    {
        indices[IndexCount++] = (ushort)a;
        indices[IndexCount++] = (ushort)b;
        indices[IndexCount++] = (ushort)c;
    }

    /// <summary>
    /// Two triangles, a-b-c and a-c-d, over corners listed clockwise on screen (y down).
    /// </summary>
    public void Rect(float x, float y, float w, float h, Color32 tint)
    {
        if (!Reserve(4, 6))
        {
            return;
        }
        var a = Vertex(x, y, tint);
        var b = Vertex(x + w, y, tint);
        var c = Vertex(x + w, y + h, tint);
        var d = Vertex(x, y + h, tint);
        Triangle(a, b, c);
        Triangle(a, c, d);
    }

    /// <summary>A straight stroke of the given width as one quad; a degenerate segment draws nothing.</summary>
    public void Line(float x0, float y0, float x1, float y1, float width, Color32 tint)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var length = (float)Math.Sqrt(dx * dx + dy * dy);
        // Near-zero segments are dropped before reserving, since the normal below divides by
        // length.
        if (length < MinimapMath.WorldEpsilon || !Reserve(4, 6))
        {
            return;
        }
        // The offset is the unit normal (dy, −dx) times half the width. Horizontal (0, 0)→(10, 0)
        // at width 2 gives (0, −1), a quad from y −1 to y 1.
        var nx = dy / length * width * 0.5f;
        var ny = -dx / length * width * 0.5f;
        var a = Vertex(x0 + nx, y0 + ny, tint);
        var b = Vertex(x1 + nx, y1 + ny, tint);
        var c = Vertex(x1 - nx, y1 - ny, tint);
        var d = Vertex(x0 - nx, y0 - ny, tint);
        Triangle(a, b, c);
        Triangle(a, c, d);
    }

    /// <summary>A square stroke outline, as an 8-triangle ring.</summary>
    public void SquareOutline(float cx, float cy, float half, float stroke, Color32 tint)
    {
        // 8 vertices and four quads of two triangles each, 24 indices.
        if (!Reserve(8, 24))
        {
            return;
        }
        // The stroke grows inward from half; a stroke of half or more collapses the inner square
        // to the centre and fills it. half 10 with stroke 3 gives inner half 7.
        var innerHalf = Math.Max(0f, half - stroke);
        // o is the first new vertex, so Ring can address the outer four and then the inner four.
        var o = VertexCount;
        Vertex(cx - half, cy - half, tint);
        Vertex(cx + half, cy - half, tint);
        Vertex(cx + half, cy + half, tint);
        Vertex(cx - half, cy + half, tint);
        Vertex(cx - innerHalf, cy - innerHalf, tint);
        Vertex(cx + innerHalf, cy - innerHalf, tint);
        Vertex(cx + innerHalf, cy + innerHalf, tint);
        Vertex(cx - innerHalf, cy + innerHalf, tint);
        Ring(o, 4);
    }

    /// <summary>An N-gon stroke outline centred on <paramref name="radius"/>, as a ring.</summary>
    public void PolygonOutline(
        float cx,
        float cy,
        float radius,
        float stroke,
        int sides,
        float phase,
        Color32 tint)
    {
        if (!Reserve(sides * 2, sides * 6))
        {
            return;
        }
        // Unlike SquareOutline, the stroke is centred on radius: radius 10 with stroke 4 spans 8
        // to 12. The inner radius stops at 0.
        var outerRadius = radius + stroke * 0.5f;
        var innerRadius = Math.Max(0f, radius - stroke * 0.5f);
        var o = VertexCount;
        // Outer ring first, then inner ring, both at the same angles starting at phase (radians),
        // which is the layout Ring expects.
        for (var i = 0; i < sides; i++)
        {
            var angle = phase + i * Mathf.PI * 2f / sides;
            Vertex(
                cx + (float)Math.Cos(angle) * outerRadius,
                cy + (float)Math.Sin(angle) * outerRadius,
                tint);
        }
        for (var i = 0; i < sides; i++)
        {
            var angle = phase + i * Mathf.PI * 2f / sides;
            Vertex(
                cx + (float)Math.Cos(angle) * innerRadius,
                cy + (float)Math.Sin(angle) * innerRadius,
                tint);
        }
        Ring(o, sides);
    }

    /// <summary>A filled N-gon, fanned from its centre.</summary>
    public void Polygon(float cx, float cy, float radius, int sides, float phase, Color32 tint)
    {
        // A centre vertex plus one rim vertex per side, and one triangle per side.
        if (!Reserve(sides + 1, sides * 3))
        {
            return;
        }
        var centre = Vertex(cx, cy, tint);
        for (var i = 0; i < sides; i++)
        {
            var angle = phase + i * Mathf.PI * 2f / sides;
            Vertex(
                cx + (float)Math.Cos(angle) * radius,
                cy + (float)Math.Sin(angle) * radius,
                tint);
        }
        for (var i = 0; i < sides; i++)
        {
            // The modulo closes the fan: with 4 sides the last triangle is centre, rim 4, rim 1.
            Triangle(centre, centre + 1 + i, centre + 1 + (i + 1) % sides);
        }
    }

    /// <summary>
    /// A filled N-gon whose centre is its own vertex with a different colour, so the fan's
    /// interpolation <em>is</em> a CSS <c>radial-gradient(circle closest-side, in, out)</c> without
    /// a texture.
    /// </summary>
    public void RadialPolygon(
        float cx,
        float cy,
        float radius,
        int sides,
        float phase,
        Color32 inside,
        Color32 outside)
    {
        if (!Reserve(sides + 1, sides * 3))
        {
            return;
        }
        // Only the centre takes inside and every rim vertex takes outside, so colour blends
        // linearly along each spoke.
        var centre = Vertex(cx, cy, inside);
        for (var i = 0; i < sides; i++)
        {
            var angle = phase + i * Mathf.PI * 2f / sides;
            Vertex(
                cx + (float)Math.Cos(angle) * radius,
                cy + (float)Math.Sin(angle) * radius,
                outside);
        }
        for (var i = 0; i < sides; i++)
        {
            Triangle(centre, centre + 1 + i, centre + 1 + (i + 1) % sides);
        }
    }

    /// <summary>
    /// A gradient band between two radii: outer ring at the outside tint, inner ring at the
    /// inside tint.
    /// </summary>
    public void GlowRing(
        float cx,
        float cy,
        float innerRadius,
        float outerRadius,
        int sides,
        float phase,
        Color32 inside,
        Color32 outside)
    {
        // Same ring layout as PolygonOutline with the radii given directly; colour blends across
        // the band from the outer tint to the inner tint.
        if (!Reserve(sides * 2, sides * 6))
        {
            return;
        }
        var o = VertexCount;
        for (var i = 0; i < sides; i++)
        {
            var angle = phase + i * Mathf.PI * 2f / sides;
            Vertex(
                cx + (float)Math.Cos(angle) * outerRadius,
                cy + (float)Math.Sin(angle) * outerRadius,
                outside);
        }
        for (var i = 0; i < sides; i++)
        {
            var angle = phase + i * Mathf.PI * 2f / sides;
            Vertex(
                cx + (float)Math.Cos(angle) * innerRadius,
                cy + (float)Math.Sin(angle) * innerRadius,
                inside);
        }
        Ring(o, sides);
    }

    /// <summary>The ring pair at <paramref name="o"/>: outer ring <c>[o, o+n)</c>, inner <c>[o+n, o+2n)</c>.</summary>
    private void Ring(int o, int n)
    {
        // Each step joins outer i, outer j and their inner partners into one quad; j wraps to 0 on
        // the last step to close the ring.
        for (var i = 0; i < n; i++)
        {
            var j = (i + 1) % n;
            Triangle(o + i, o + j, o + n + j);
            Triangle(o + i, o + n + j, o + n + i);
        }
    }

    /// <summary>
    /// Copies the accumulated geometry into one allocation of exactly the used counts; nothing is
    /// allocated when either count is zero.
    /// </summary>
    public void Write(MeshGenerationContext mgc, Texture texture = null)
    {
        if (VertexCount == 0 || IndexCount == 0)
        {
            return;
        }
        var write = texture != null
            ? mgc.Allocate(VertexCount, IndexCount, texture)
            : mgc.Allocate(VertexCount, IndexCount);
        // Stored uvs run 0–1 and are mapped into the sub-rectangle uvRegion reports for this
        // allocation.
        var region = write.uvRegion;
        for (var i = 0; i < VertexCount; i++)
        {
            var uv = uvs[i];
            write.SetNextVertex(new Vertex
            {
                position = positions[i],
                tint = tints[i],
                uv = new Vector2(region.x + uv.x * region.width, region.y + uv.y * region.height),
            });
        }
        for (var i = 0; i < IndexCount; i++)
        {
            write.SetNextIndex(indices[i]);
        }
    }
}

/// <summary>
/// The minimap's static chrome as one vector mesh: the radial base gradient, the grid and the
/// dashed range ring. It repaints only on geometry changes.
/// </summary>
internal sealed class MinimapChrome : VisualElement
{
    /// <summary>
    /// One mesh is reused across repaints and cleared at the start of each Generate.
    /// </summary>
    private readonly MinimapMesh mesh = new MinimapMesh();

    // Themed tints.
    private static readonly Color32 BaseCentre = new Color32(16, 26, 29, 255);
    private static readonly Color32 BaseEdge = new Color32(7, 12, 14, 255);
    private static readonly Color32 GridColor = new Color32(143, 169, 181, 15);
    private static readonly Color32 RingColor = new Color32(79, 212, 230, 61);
    private const float GridStepPx = 22f;
    private const float RingRadiusPx = 84f;
    private const float RingDashPx = 3f;

    /// <summary>
    /// Ignores picking so pointer events reach the canvas, and repaints whenever its layout
    /// changes, since Generate reads contentRect.
    /// </summary>
    public MinimapChrome()
    {
        pickingMode = PickingMode.Ignore;
        AddToClassList("minimap-chrome");
        generateVisualContent += Generate;

        RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
    }

    private void Generate(MeshGenerationContext mgc)
    {
        var circumference = Mathf.PI * 2f * RingRadiusPx;
        var rect = contentRect;
        // Before the first layout the width can be NaN or zero; no geometry is written then.
        if (float.IsNaN(rect.width) || rect.width <= 0f || rect.height <= 0f)
        {
            return;
        }
        mesh.Clear();
        var w = rect.width;
        var h = rect.height;
        var cx = w / 2f;
        var cy = h / 2f;
        // Distance from the centre to a corner. For a 226 × 226 box it is 159.8, so the gradient
        // radius is 119.9, beyond the 113 half-width.
        var maxRadius = (float)Math.Sqrt(cx * cx + cy * cy);

        // Layers are appended back to front: flat edge tint, gradient, grid lines, then ring
        // dashes.
        mesh.Rect(0f, 0f, w, h, BaseEdge);
        // Radial gradient from the base centre out to the edge tint at 75% of the corner distance.
        mesh.RadialPolygon(cx, cy, maxRadius * 0.75f, 64, 0f, BaseCentre, BaseEdge);

        // Rows start at the last pixel row and step up 22 px, so at height 226 they fall at 225,
        // 203, … 5. Columns fall at 0, 22, … 220.
        for (var y = h - 1f; y >= 0f; y -= GridStepPx)
        {
            mesh.Rect(0f, y, w, 1f, GridColor);
        }
        for (var x = 0f; x < w; x += GridStepPx)
        {
            mesh.Rect(x, 0f, 1f, h, GridColor);
        }

        // Dashed range ring: dashes of about RingDashPx with equal gaps.
        var dashes = (int)(circumference / (RingDashPx * 2f));
        // Circumference 2π·84 ≈ 527.8 over 6 px per dash-and-gap gives 87 dashes. Each fills the
        // first half of its angular slot, a chord of about 3 px drawn 1 px wide.
        for (var i = 0; i < dashes; i++)
        {
            var a0 = i * Mathf.PI * 2f / dashes;
            var a1 = a0 + Mathf.PI * 2f / dashes * 0.5f;
            mesh.Line(
                cx + (float)Math.Cos(a0) * RingRadiusPx,
                cy + (float)Math.Sin(a0) * RingRadiusPx,
                cx + (float)Math.Cos(a1) * RingRadiusPx,
                cy + (float)Math.Sin(a1) * RingRadiusPx,
                1f,
                RingColor);
        }

        mesh.Write(mgc);
    }
}

/// <summary>
/// The field-wide minimap module (<c>minimap</c>, order 120). Pointer input on the overlay canvas
/// becomes camera jumps, drag-pans, orders and pings in world coordinates.
/// </summary>
public sealed class MinimapPanel : IHudPanel
{
    public const int Order = 120;

    /// <summary>Feed and mesh timing totals.</summary>
    public static readonly MinimapCost Cost = new MinimapCost();

    /// <summary>
    /// Fills Feed from the live game each frame while LiveFeed is on.
    /// </summary>
    private readonly MinimapWorldFeed worldFeed = new MinimapWorldFeed();
    /// <summary>
    /// Last wave Version copied into Feed; it is −1 before the first Frame.
    /// </summary>
    private int waveVersion = -1;
    private HudContext context;
    private VisualElement root;
    private MinimapCanvas canvas;
    private Label north;
    /// <summary>
    /// NaN until the north label is first placed, which forces the first write. northShown starts
    /// true to match the label's initial display.
    /// </summary>
    private float northLeft = float.NaN;
    private float northTop = float.NaN;
    private bool northShown = true;
    /// <summary>
    /// Pointer id of the active drag-pan, −1 when there is none. dragX and dragY hold the last
    /// world point sent as a jump.
    /// </summary>
    private int dragPointer = -1;
    private float dragX, dragY;

    /// <summary>The data the canvas paints.</summary>
    public readonly MinimapFeed Feed = new MinimapFeed();

    /// <summary>Inspector/demo: leave <see cref="Feed"/> alone instead of filling it live.</summary>
    public bool LiveFeed = true;

    /// <summary>Inspector overlay fixtures advance without a live room clock.</summary>
    public Func<double> NowOverride;

    /// <summary>
    /// Registers the factory under "minimap" with order 120 at subsystem registration, and zeroes
    /// the static Cost totals so each run starts from zero.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register()
    {
        HudPanels.Register("minimap", Order, () => new MinimapPanel());
        Cost.Reset();
    }

    public VisualElement Root => root;
    public MinimapCanvas Canvas => canvas;

    /// <summary>
    /// Builds the panel tree and must run before Frame, which does nothing while canvas is null.
    /// Children are added chrome, canvas, north, so the canvas draws over the chrome and the label
    /// over both.
    /// </summary>
    public void Mount(HudContext ctx)
    {
        context = ctx;
        root = new HudFrame { name = "minimap", pickingMode = PickingMode.Ignore };
        root.AddToClassList("minimap");
        WavePanelKit.Style(root, nameof(MinimapPanel));

        var header = new HudFrame { name = "header", pickingMode = PickingMode.Ignore };
        header.AddToClassList("minimap-header");
        WavePanelKit.Box(header, "hud-frame-header__mark", PickingMode.Ignore);
        WavePanelKit.Text(header, HudTone.Muted, "minimap-title").SetUpper("Map");
        root.Add(header);

        // The map box hosts the chrome mesh, the overlay canvas and the north mark.
        var map = WavePanelKit.Box(root, "minimap-map", PickingMode.Ignore);
        map.Add(new MinimapChrome());
        canvas = new MinimapCanvas { Feed = Feed };
        map.Add(canvas);
        north = new Label { pickingMode = PickingMode.Ignore, displayTooltipWhenElided = false };
        north.AddToClassList("minimap-north");
        north.AddToClassList("hud-decor");
        north.text = "N";
        map.Add(north);

        // Input is taken on the canvas only; losing capture for any reason ends the drag.
        canvas.RegisterCallback<PointerDownEvent>(OnPointerDown);
        canvas.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        canvas.RegisterCallback<PointerUpEvent>(OnPointerUp);
        canvas.RegisterCallback<PointerCaptureOutEvent>(_ => dragPointer = -1);
        ctx.Root.Add(root);
    }

    public void Frame(float deltaSeconds)
    {
        if (canvas == null)
        {
            return;
        }
        // Timing covers the wave copy, feed fill, repaint request and label placement, not the
        // mesh building.
        var t0 = Stopwatch.GetTimestamp();
        var now = NowOverride != null ? NowOverride() : context.Clock.NowMs;

        var wave = context.Store.Wave;
        // Wave data is copied only when its Version changes. It goes into Feed's existing array
        // and list, so the canvas, which holds the same Feed, sees it.
        if (wave.Version != waveVersion)
        {
            waveVersion = wave.Version;
            for (var edge = 0; edge < 4; edge++)
            {
                Feed.CorridorThreat[edge] = wave.Value.CorridorThreat[edge];
            }
            Feed.InboundEdges.Clear();
            Feed.InboundEdges.AddRange(wave.Value.InboundEdges);
        }
        if (LiveFeed)
        {
            worldFeed.Fill(Feed, now);
        }

        // The canvas is marked for repaint every frame with the new NowMs, whether or not the data
        // changed.
        canvas.NowMs = now;
        canvas.MarkDirtyRepaint();
        PlaceNorth();
        Cost.AddFeed(Stopwatch.GetTimestamp() - t0);
    }

    /// <summary>The north cue is a label centred on the canvas's projected north point.</summary>
    private void PlaceNorth()
    {
        // A NaN x from canvas.North means there is no north point to show.
        var up = canvas.North;
        var shown = !float.IsNaN(up.x);
        // Display is toggled only when visibility changes.
        if (shown != northShown)
        {
            northShown = shown;
            north.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (!shown)
        {
            return;
        }
        // The label is centred on the point by subtracting half its resolved size; before layout
        // that size is NaN and counts as 0.
        var w = north.resolvedStyle.width;
        var h = north.resolvedStyle.height;
        w = float.IsNaN(w) ? 0f : w / 2f;
        h = float.IsNaN(h) ? 0f : h / 2f;
        // canvas.layout shifts the canvas-local point into the map box that both elements share.
        var left = canvas.layout.x + up.x - w;
        var top = canvas.layout.y + up.y - h;
        // Style is rewritten only after a move of a quarter pixel or more, so sub-pixel jitter
        // does not restyle every frame.
        if (float.IsNaN(northLeft) || Math.Abs(left - northLeft) >= 0.25f)
        {
            northLeft = left;
            north.style.left = left;
        }
        if (float.IsNaN(northTop) || Math.Abs(top - northTop) >= 0.25f)
        {
            northTop = top;
            north.style.top = top;
        }
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        // Only buttons 0 (primary) and 1 (secondary) act; other buttons pass through.
        if (evt.button != 0 && evt.button != 1)
        {
            return;
        }
        // Presses that miss the projected field leave the event unhandled and propagating.
        if (!canvas.LocalToWorld(evt.localPosition, out var worldX, out var worldY)
            || !MinimapMath.InWorld(worldX, worldY, Feed.MapSize))
        {
            return;
        }
        evt.StopPropagation();
        var controller = context.Controller;
        // Alt with the primary button pings. The screen position comes from the Input System
        // pointer, or (0, 0) when there is none.
        if (evt.button == 0 && evt.altKey)
        {
            var mouse = UnityEngine.InputSystem.Pointer.current;
            var screen = mouse != null ? mouse.position.ReadValue() : Vector2.zero;
            controller?.MinimapPingPress(worldX, worldY, screen.x, screen.y);
            return;
        }
        if (evt.button == 0)
        {
            var game = context.Game;
            // A pending unit command takes the map click as its target instead of a camera jump.
            if (game != null && game.ArmedUnitCommand != Perimeter.Client.Game.ArmedUnitCommand.None)
            {
                controller?.MinimapArmedOrder(worldX, worldY, evt.shiftKey);
                return;
            }
            // Click-jump, then drag-pan: the captured pointer keeps delivering moves off-map.
            dragPointer = evt.pointerId;
            dragX = worldX;
            dragY = worldY;
            canvas.CapturePointer(evt.pointerId);
            controller?.MinimapJump(worldX, worldY);
            return;
        }
        // The secondary button issues an order at the point, with shift passed along.
        controller?.MinimapOrder(worldX, worldY, evt.shiftKey);
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        // Only the pointer that started the drag pans.
        if (evt.pointerId != dragPointer)
        {
            return;
        }
        if (!canvas.LocalToWorld(evt.localPosition, out var worldX, out var worldY))
        {
            return;
        }
        // Clamped so dragging past the map pins the jump at the border instead of leaving the
        // field.
        MinimapMath.Clamp(ref worldX, ref worldY, Feed.MapSize);
        // Keyed on the world delta, not every move event: a high-rate pointer must not stack
        // near-duplicate jumps.
        if (Math.Abs(worldX - dragX) < MinimapMath.DragEpsilonTiles
            && Math.Abs(worldY - dragY) < MinimapMath.DragEpsilonTiles)
        {
            return;
        }
        // With the last jump at (10, 10), a move to (10.03, 10.04) is skipped, while a move to
        // (10.06, 10) jumps and becomes the new reference.
        dragX = worldX;
        dragY = worldY;
        context.Controller?.MinimapJump(worldX, worldY);
    }

    private void OnPointerUp(PointerUpEvent evt)
    {
        if (evt.pointerId != dragPointer)
        {
            return;
        }
        // The drag ends first; capture is released only if still held, since it may already have
        // been lost.
        dragPointer = -1;
        if (canvas.HasPointerCapture(evt.pointerId))
        {
            canvas.ReleasePointer(evt.pointerId);
        }
    }
}

/// <summary>Accumulated feed and mesh timings.</summary>
public sealed class MinimapCost
{
    /// <summary>
    /// Raw Stopwatch ticks are summed alongside the number of calls, and Reset zeroes all four
    /// fields.
    /// </summary>
    public long FeedTicks;
    public int FeedFrames;
    public long MeshTicks;
    public int MeshFrames;

    public void AddFeed(long ticks)
    {
        FeedTicks += ticks;
        FeedFrames++;
    }

    public void AddMesh(long ticks)
    {
        MeshTicks += ticks;
        MeshFrames++;
    }

    /// <summary>Mean feed time per frame, in microseconds.</summary>
    public double FeedMeanUs => FeedFrames > 0
        ? FeedTicks * 1_000_000d / Stopwatch.Frequency / FeedFrames
        : 0d;

    /// <summary>
    /// Converts ticks to microseconds as ticks × 10⁶ / Frequency / frames. With Frequency
    /// 10,000,000, 50,000 ticks over 100 frames is 50 µs. Zero frames gives 0 instead of dividing
    /// by zero, the same as FeedMeanUs.
    /// </summary>
    public double MeshMeanUs => MeshFrames > 0
        ? MeshTicks * 1_000_000d / Stopwatch.Frequency / MeshFrames
        : 0d;

    public void Reset()
    {
        FeedTicks = 0;
        FeedFrames = 0;
        MeshTicks = 0;
        MeshFrames = 0;
    }
}
}
