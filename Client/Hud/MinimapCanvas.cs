/*
 * Draws a rotating square minimap in a UI Toolkit element and fills the data it draws from.
 * MinimapWorldFeed.Fill copies the world map, entities, commander zones, placed pings and camera
 * footprint into a reusable MinimapFeed of fixed-size arrays. MinimapCanvas.Build reads that feed
 * on each repaint and projects every world point through one rotation, which it keeps so
 * LocalToWorld can map clicks back through the same transform. MinimapPings keeps ping marks
 * between frames, capping them per player and overall and expiring them by age. The canvas's NowMs
 * drives the ping and blip fades, so the owner must keep it current.
 */
using System;
using System.Diagnostics;
using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// A UI element that draws the feed as two meshes: a textured terrain quad and one untextured
    /// mesh for bounds, zones, threat wedges, chevrons, chips, HQ, hostiles, blips, pings and the
    /// viewport outline. Every marker is placed with the same cos and sin of the view rotation.
    /// </summary>
    public sealed class MinimapCanvas : VisualElement
    {
        /// <summary>
        /// Half of the 45° step between an octagon's vertices. Every ping octagon is passed this
        /// phase, so the burst, the outline and the core all share one orientation.
        /// </summary>
        static readonly float OctagonPhase = Mathf.PI / 8f;

        /// <summary>The fixed hostile colour, not tinted by who placed the ping.</summary>
        static readonly Color32 HostileColor = new Color32(0xD7, 0x45, 0x2F, 0xFF);
        static readonly Color32 HqColor = new Color32(0x4F, 0xD4, 0xE6, 0xFF);
        static readonly Color32 HqEdge = new Color32(0x05, 0x08, 0x0A, 217);
        static readonly Color32 ViewportColor = new Color32(0xEE, 0xF6, 0xF9, 179);
        static readonly Color32 BoundsColor = new Color32(0x8F, 0xA9, 0xB5, 56);
        static readonly Color32 TerrainMass = new Color32(0x8F, 0xA9, 0xB5, 46);
        static readonly Color32 TerrainWater = new Color32(0x46, 0x8A, 0xA8, 150);
        static readonly Color32 ChipNeutral = new Color32(0x5D, 0x6C, 0x73, 0xFF);

        /// <summary>
        /// Marker sizes below are in reference px. Build multiplies them by its scale, so they grow
        /// with the element's size.
        /// </summary>
        const float HostilePx = 6f;
        const float BlipPx = 5f;
        const float BlipStrokePx = 1.5f;
        /// <summary>The awareness ping: an octagon outline with a filled core, a 1s expanding burst, then a fade before expiry.</summary>
        const float PingPx = 11f;
        const float PingStrokePx = 1.5f;
        const float PingCorePx = 3.4f;
        const float PingBurstPx = 16f;
        /// <summary>
        /// The burst lasts this long after a ping is born. Over that time its radius grows by
        /// PingBurstPx and its alpha falls toward zero.
        /// </summary>
        const double PingBurstMs = 1000.0;
        const float ChipPx = 5f;
        const float HqPx = 9f;
        const float HqStrokePx = 1.5f;
        const float HqEdgePx = 0.75f;
        const float NorthInsetPx = 9f;
        /// <summary>
        /// Applied as a byte: 0.35 * 255 = 89.25, which truncates to 89.
        /// </summary>
        const float ZoneFillAlpha = 0.35f;

        /// <summary>
        /// Owned by this canvas. BakeTerrain destroys it and creates a new one whenever the mask's
        /// side length changes.
        /// </summary>
        Texture2D terrainTexture;
        /// <summary>
        /// The last mask baked, compared by reference. A new array means new terrain, and the same
        /// array is not uploaded again.
        /// </summary>
        byte[] terrainFrom;

        /// <summary>Side of the map's square in px, and where that square starts inside the element.</summary>
        public float MapPx { get; private set; }
        public float OffsetX { get; private set; }
        public float OffsetY { get; private set; }
        /// <summary>
        /// PI/4 until the first Build. After that it holds the angle the last frame was drawn with,
        /// which LocalToWorld uses to undo the projection.
        /// </summary>
        public float Rotation { get; private set; } = Mathf.PI / 4f;
        /// <summary>
        /// The vertex total of both meshes from the last Build. It is 0 when nothing was drawn.
        /// </summary>
        public int LastVertexCount { get; private set; }

        /// <summary>
        /// Read on every Build. While it is null, or its MapSize is 0, Build draws nothing and
        /// LocalToWorld returns false.
        /// </summary>
        public MinimapFeed Feed;
        /// <summary>Millisecond clock.</summary>
        public double NowMs;

        /// <summary>
        /// Two meshes are kept because the terrain needs a texture and everything else is drawn
        /// untextured. Both are cleared and refilled on every Build.
        /// </summary>
        readonly MinimapMesh mesh = new MinimapMesh();
        readonly MinimapMesh terrainMesh = new MinimapMesh();
        /// <summary>
        /// Chip colours indexed by item. An alpha of 0 marks an entry that has not been looked up
        /// yet, and ChipColor forces alpha to 255 on every colour it stores.
        /// </summary>
        Color32[] chipColors = new Color32[0];

        /// <summary>The N indicator's position (screen px), for the panel to float its label against.</summary>
        public Vector2 North { get; private set; } = new Vector2(float.NaN, float.NaN);

        public MinimapCanvas()
        {
            // PickingMode.Position lets the element take pointer events where it lies. Adding
            // Generate to generateVisualContent makes every repaint rebuild the meshes.
            AddToClassList("minimap-canvas");
            pickingMode = PickingMode.Position;
            generateVisualContent += Generate;
        }

        /// <summary>Square: fit the element's short side.</summary>
        public void Measure()
        {
            // NaN sizes, as before layout, count as 0. Example: content 300x200 gives MapPx 200,
            // OffsetX 50 and OffsetY 0, centring the square along the longer side.
            Rect r = contentRect;
            float w = float.IsNaN(r.width) ? 0f : r.width;
            float h = float.IsNaN(r.height) ? 0f : r.height;
            MapPx = Math.Min(w, h);
            OffsetX = (w - MapPx) / 2f;
            OffsetY = (h - MapPx) / 2f;
        }

        /// <summary>A point in the canvas's own space, into world coordinates. False when there is nothing to orient by.</summary>
        public bool LocalToWorld(Vector2 local, out float worldX, out float worldY)
        {
            worldX = 0f;
            worldY = 0f;
            // Measures again so the offsets match the current layout. The rotation is the one
            // stored by the last Build, so a point maps back to what is on screen.
            Measure();
            MinimapFeed f = Feed;
            if (f == null || f.MapSize <= 0 || MapPx <= 0f)
            {
                return false;
            }

            // Removing the offsets makes the point relative to the map square's top-left before it
            // is turned into world units.
            MinimapMath.ToWorld(local.x - OffsetX, local.y - OffsetY, f.MapSize, MapPx,
                Mathf.Cos(Rotation), Mathf.Sin(Rotation), out worldX, out worldY);
            return true;
        }

        void Generate(MeshGenerationContext mgc)
        {
            // The build time in Stopwatch ticks is added to the panel's shared cost counter.
            long start = Stopwatch.GetTimestamp();
            Build(mgc);
            MinimapPanel.Cost.AddMesh(Stopwatch.GetTimestamp() - start);
        }

        void Build(MeshGenerationContext mgc)
        {
            mesh.Clear();
            terrainMesh.Clear();
            LastVertexCount = 0;
            // Measuring before any drawing keeps MapPx and the offsets, which X, Y, MapX and MapY
            // all read, in step with this frame's layout.
            Measure();

            MinimapFeed f = Feed;
            if (f == null || MapPx <= 0f || f.MapSize <= 0)
            {
                // A NaN position tells the panel that there is no N indicator to place a label
                // against this frame.
                North = new Vector2(float.NaN, float.NaN);
                return;
            }

            float mapSize = f.MapSize;
            float map = MapPx;

            // Example: a 452 px map gives scale 2, so a 6 px hostile is drawn 12 px wide.
            float scale = map / 226f; // element px per reference px, for stroke sizes

            // Derived again on each frame from the viewport quad and whether it is known, and
            // stored before any point is projected.
            float angle = MinimapMath.ViewRotation(f.Viewport, f.ViewportKnown);
            Rotation = angle;
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);

            // Map bounds, always visible -- the only real scale reference.
            for (int corner = 0; corner < 4; corner++)
            {
                // Each side joins corner n to corner n+1. Wrapping with % 4 closes the square from
                // corner 3 back to corner 0.
                WorldCorner(corner, mapSize, out float ax, out float ay);
                WorldCorner((corner + 1) % 4, mapSize, out float bx, out float by);
                mesh.Line(X(ax, ay, mapSize, cos, sin), Y(ax, ay, mapSize, cos, sin),
                          X(bx, by, mapSize, cos, sin), Y(bx, by, mapSize, cos, sin), 1f, BoundsColor);
            }

            // The upload has to happen before the quad is drawn, because the quad is only added
            // when a texture exists.
            BakeTerrain(f.Terrain);
            // When the mesh cannot reserve 4 vertices and 6 indices, the terrain is left out for
            // this frame.
            if (terrainTexture != null && terrainMesh.Reserve(4, 6))
            {
                Color32 white = new Color32(255, 255, 255, 255);

                // MapX instead of X: same screen space, but this way the terrain quad becomes a proper
                // texture rotation (uv 0 at map origin, u along map-x, v along map-z).
                int tl = terrainMesh.Vertex(MapX(0f, 0f, cos, sin), MapY(0f, 0f, cos, sin), white, 0f, 0f);
                int tr = terrainMesh.Vertex(MapX(map, 0f, cos, sin), MapY(map, 0f, cos, sin), white, 1f, 0f);
                int br = terrainMesh.Vertex(MapX(map, map, cos, sin), MapY(map, map, cos, sin), white, 1f, 1f);
                int bl = terrainMesh.Vertex(MapX(0f, map, cos, sin), MapY(0f, map, cos, sin), white, 0f, 1f);
                terrainMesh.Triangle(tl, tr, br);
                terrainMesh.Triangle(tl, br, bl);
            }

            // Commander zones: a translucent fill and a solid outline.
            for (int i = 0; i < f.ZoneCount; i++)
            {
                // Four floats per zone in ZoneRects: x, y, width and height in world units.
                float zx = f.ZoneRects[i * 4];
                float zy = f.ZoneRects[i * 4 + 1];
                float zw = f.ZoneRects[i * 4 + 2];
                float zh = f.ZoneRects[i * 4 + 3];
                Color32 hue = (Color32)f.ZoneColors[i];
                Color32 php = hue;
                // The fill is the zone's colour at a fixed alpha. The outline below uses the
                // colour unchanged.
                php.a = (byte)(ZoneFillAlpha * 255f);

                float zax = X(zx, zy, mapSize, cos, sin);
                float zay = Y(zx, zy, mapSize, cos, sin);
                float zbx = X(zx + zw, zy, mapSize, cos, sin);
                float zby = Y(zx + zw, zy, mapSize, cos, sin);
                float zcx = X(zx + zw, zy + zh, mapSize, cos, sin);
                float zcy = Y(zx + zw, zy + zh, mapSize, cos, sin);
                float zdx = X(zx, zy + zh, mapSize, cos, sin);
                float zdy = Y(zx, zy + zh, mapSize, cos, sin);

                // Fan order follows the screen winding, read from the sign of the cross product.
                if (mesh.Reserve(4, 6))
                {
                    int v0 = mesh.Vertex(zax, zay, php, 0f, 0f);
                    int v1 = mesh.Vertex(zbx, zby, php, 0f, 0f);
                    int v2 = mesh.Vertex(zcx, zcy, php, 0f, 0f);
                    int v3 = mesh.Vertex(zdx, zdy, php, 0f, 0f);

                    // The z part of the cross product of the edges a→b and a→c. Its sign flips
                    // when the projection mirrors the rectangle, and the triangle order is swapped
                    // to match.
                    float cross = (zbx - zax) * (zcy - zay) - (zby - zay) * (zcx - zax);
                    if (cross >= 0f)
                    {
                        mesh.Triangle(v0, v1, v2);
                        mesh.Triangle(v0, v2, v3);
                    }
                    else
                    {
                        mesh.Triangle(v0, v2, v1);
                        mesh.Triangle(v0, v3, v2);
                    }
                }

                // The outline is drawn even when the fill did not fit into the mesh.
                mesh.Line(zax, zay, zbx, zby, 1f, hue);
                mesh.Line(zbx, zby, zcx, zcy, 1f, hue);
                mesh.Line(zcx, zcy, zdx, zdy, 1f, hue);
                mesh.Line(zdx, zdy, zax, zay, 1f, hue);
            }

            // Corridor wedges: opaque at the map edge, fading inward.
            for (int i = 0; i < 4; i++)
            {
                // One wedge for each of the four corridors. A threat that maps to zero alpha draws
                // nothing.
                float alpha = MinimapMath.WedgeAlpha(f.CorridorThreat[i]);
                if (alpha <= 0f)
                {
                    continue;
                }

                if (!mesh.Reserve(4, 6))
                {
                    continue;
                }

                // The rectangle and the gradient axis are in map px, and WedgeVertex rotates them
                // through MapX and MapY. The axis runs from (wex, wey), where the colour is
                // hottest, to (hx, hy), where it is clear.
                MinimapMath.WedgeRect(i, map, out float wx, out float wy, out float ww, out float wh,
                                      out float wex, out float wey, out float hx, out float hy);
                Color32 hot = HostileColor;
                hot.a = (byte)(alpha * 255f);
                Color32 clear = HostileColor;
                clear.a = 0;
                int a = WedgeVertex(wx, wy, wex, wey, hx, hy, hot, clear, cos, sin);
                int b = WedgeVertex(wx + ww, wy, wex, wey, hx, hy, hot, clear, cos, sin);
                int c = WedgeVertex(wx + ww, wy + wh, wex, wey, hx, hy, hot, clear, cos, sin);
                int d = WedgeVertex(wx, wy + wh, wex, wey, hx, hy, hot, clear, cos, sin);
                mesh.Triangle(a, b, c);
                mesh.Triangle(a, c, d);
            }

            // Inbound chevrons on open edges.
            for (int i = 0; i < f.InboundEdges.Count; i++)
            {
                int edge = f.InboundEdges[i];
                // Edge indices outside 0..3 are skipped, so a bad entry cannot reach the chevron
                // layout.
                if (edge < 0 || edge > 3)
                {
                    continue;
                }

                // Passing true for the first list entry is what draws it emphasised.
                MinimapMath.Chevron ch = MinimapMath.InboundChevron(edge, map, i == 0);
                float apexX = MapX(ch.ApexX, ch.ApexY, cos, sin);
                float apexY = MapY(ch.ApexX, ch.ApexY, cos, sin);
                mesh.Line(MapX(ch.LeftX, ch.LeftY, cos, sin), MapY(ch.LeftX, ch.LeftY, cos, sin),
                          apexX, apexY, ch.StrokePx * MinimapMath.Fit, HostileColor);
                mesh.Line(apexX, apexY, MapX(ch.RightX, ch.RightY, cos, sin), MapY(ch.RightX, ch.RightY, cos, sin),
                          ch.StrokePx * MinimapMath.Fit, HostileColor);
            }

            // Structure chips -- stable 5px squares, the building look.
            float chipH = BlipPx * scale;
            // Each chip is a square of side chipH centred on the structure's projected position.
            // Its colour comes from the cached per-item table.
            for (int i = 0; i < f.StructureCount; i++)
            {
                float wx = f.StructureX[i];
                float wy = f.StructureY[i];
                mesh.Rect(X(wx, wy, mapSize, cos, sin) - chipH / 2f, Y(wx, wy, mapSize, cos, sin) - chipH / 2f,
                          chipH, chipH, ChipColor(f.StructureItem[i]));
            }

            // HQ: a diamond, a dark edge under a bright ring.
            if (f.HqKnown)
            {
                float px = X(f.HqX, f.HqY, mapSize, cos, sin);
                float py = Y(f.HqX, f.HqY, mapSize, cos, sin);
                float hq = HqPx * scale;
                // A square of side hq turned 45° has a circumradius of hq/√2. Example: at scale 1
                // this is 9/2 * 1.414 ≈ 6.36 px.
                float radius = hq / 2f * (float)Math.Sqrt(2f);
                float ring = HqStrokePx * scale;
                float edge = HqEdgePx * scale;
                // The dark outline is laid down first and is wider by two edge widths. The bright
                // ring is drawn over it at the same radius, so only the extra dark width shows
                // around it.
                mesh.PolygonOutline(px, py, radius, ring + edge * 2f, 4, 0f, HqEdge);
                mesh.PolygonOutline(px, py, radius, ring, 4, 0f, HqColor);
            }

            // Hostiles and blips share the blip fade.
            float alphaBlip = MinimapMath.BlipAlpha(NowMs);
            if (f.HostileCount > 0)
            {
                float hostile = HostilePx * scale;
                Color32 hostileFade = HostileColor;
                // Scaled to a byte and truncated, as for every alpha in this method.
                hostileFade.a = (byte)(alphaBlip * 255);
                for (int i = 0; i < f.HostileCount; i++)
                {
                    float wx = f.Hostiles[i * 2];
                    float wy = f.Hostiles[i * 2 + 1];
                    mesh.Rect(X(wx, wy, mapSize, cos, sin) - hostile / 2f, Y(wx, wy, mapSize, cos, sin) - hostile / 2f,
                              hostile, hostile, hostileFade);
                }
            }

            if (f.BlipCount > 0)
            {
                float blip = BlipPx * scale / 2f; // circumradius
                float stroke = BlipStrokePx * scale;
                Color32 blipFade = HostileColor;
                blipFade.a = (byte)(alphaBlip * 255);
                for (int i = 0; i < f.BlipCount; i++)
                {
                    float wx = f.Blips[i * 2];
                    float wy = f.Blips[i * 2 + 1];
                    mesh.SquareOutline(X(wx, wy, mapSize, cos, sin), Y(wx, wy, mapSize, cos, sin), blip, stroke, blipFade);
                }
            }

            // Pings: an octagon outline with a filled core, so it never reads as a hostile's square.
            for (int i = 0; i < f.PingCount; i++)
            {
                float wx = f.Pings[i * 2];
                float wy = f.Pings[i * 2 + 1];
                float centreX = X(wx, wy, mapSize, cos, sin);
                float centreY = Y(wx, wy, mapSize, cos, sin);
                Color32 hue = PingCatalog.Of(f.PingKinds[i]).Color;

                // fade is 1 until the last FadeMs of the lifetime, then falls linearly. Example:
                // at age 7400 ms, (8000 − 7400) / 1200 = 0.5.
                double ageMs = NowMs - f.PingBornMs[i];
                double fade = Math.Min(1.0, (MinimapPings.LifetimeMs - ageMs) / MinimapPings.FadeMs);
                // A mark at or past its lifetime is skipped, even if the feed still holds it.
                if (fade <= 0.0)
                {
                    continue;
                }

                // Example: at age 250 ms, burst is 0.25, giving alpha 0.75 * 0.9 * 255 ≈ 172 and a
                // radius of (5.5 + 4) * scale. A negative age, from a born time after NowMs, draws
                // no burst.
                double burst = ageMs / PingBurstMs;
                if (burst < 1.0 && burst >= 0.0)
                {
                    Color32 expanding = hue;
                    expanding.a = (byte)((1.0 - burst) * 0.9 * 255.0);
                    mesh.PolygonOutline(centreX, centreY, (PingPx * 0.5f + (float)burst * PingBurstPx) * scale,
                                        PingStrokePx * scale, 8, OctagonPhase, expanding);
                }

                Color32 mark = hue;
                mark.a = (byte)(fade * 255);
                mesh.PolygonOutline(centreX, centreY, PingPx * 0.5f * scale, PingStrokePx * scale, 8, OctagonPhase, mark);
                // The solid core is drawn with the same fading colour as the outline, inside its
                // radius.
                mesh.Polygon(centreX, centreY, (PingCorePx * 0.5f) * scale, 8, OctagonPhase, mark);
            }

            // Viewport footprint: the screen corners on the ground, clipped to the map.
            if (f.ViewportKnown)
            {
                // Eight floats: four x-z corners in TL, TR, BR, BL order. Each side joins a corner
                // to the next, and the last wraps back to the first.
                float[] quad = f.Viewport;
                for (int c = 0; c < 4; c++)
                {
                    int c2 = (c + 1) % 4;
                    float x0 = quad[c * 2];
                    float y0 = quad[c * 2 + 1];
                    float x1 = quad[c2 * 2];
                    float y1 = quad[c2 * 2 + 1];
                    // Clipping trims each side to the map square, which matters when a corner was
                    // pushed far off the ground. A side that ClipToMap rejects is not drawn.
                    if (!MinimapMath.ClipToMap(ref x0, ref y0, ref x1, ref y1, mapSize))
                    {
                        continue;
                    }

                    mesh.Line(X(x0, y0, mapSize, cos, sin), Y(x0, y0, mapSize, cos, sin),
                              X(x1, y1, mapSize, cos, sin), Y(x1, y1, mapSize, cos, sin), 1f, ViewportColor);
                }
            }

            // The projected midpoint of the map's z = 0 edge, which is where north lies on screen.
            float northX = X(mapSize / 2f, 0f, mapSize, cos, sin);
            float northY = Y(mapSize / 2f, 0f, mapSize, cos, sin);
            float cx = OffsetX + map / 2f - northX;
            float cy = OffsetY + map / 2f - northY;
            // (cx, cy) points from that edge midpoint toward the square's centre. Normalising it
            // moves the indicator inward by a scaled inset, and the length is forced to 1 when the
            // point sits at the centre, to avoid dividing by zero.
            float nlen = (float)Math.Sqrt(cx * cx + cy * cy);
            if (nlen < 0.0001f)
            {
                nlen = 1f;
            }

            float inset = NorthInsetPx * scale;
            North = new Vector2(northX + cx / nlen * inset, northY + cy / nlen * inset);

            LastVertexCount = mesh.VertexCount + terrainMesh.VertexCount;

            // Terrain is written before the main mesh, so every marker paints over it.
            terrainMesh.Write(mgc, terrainTexture);
            mesh.Write(mgc, null);
        }

        /// <summary>A corner of the map square in world units, going round from the origin.</summary>
        static void WorldCorner(int corner, float mapSize, out float x, out float y)
        {
            // Corners 0 to 3 are (0,0), (m,0), (m,m) and (0,m), going round the square in order.
            x = corner == 1 || corner == 2 ? mapSize : 0f;
            y = corner >= 2 ? mapSize : 0f;
        }

        /// <summary>A world point to element-local x.</summary>
        float X(float wx, float wy, float mapSize, float cos, float sin)
        {
            // MinimapMath gives the position inside the map square. Adding the offset moves it
            // into the element's own coordinates.
            return OffsetX + MinimapMath.PointX(wx, wy, mapSize, MapPx, cos, sin);
        }

        float Y(float wx, float wy, float mapSize, float cos, float sin)
        {
            return OffsetY + MinimapMath.PointY(wx, wy, mapSize, MapPx, cos, sin);
        }

        /// <summary>Map px (0..MapPx, y-down), rotated about the centre, to element-local coords.</summary>
        float MapX(float mx, float my, float cos, float sin)
        {
            float half = MapPx / 2f;
            // A standard 2D rotation of (mx, my) about the square's centre, scaled by
            // MinimapMath.Fit and then moved by the offset. MapY uses the matching sin and cos
            // terms.
            return OffsetX + half + ((mx - half) * cos - (my - half) * sin) * MinimapMath.Fit;
        }

        float MapY(float mx, float my, float cos, float sin)
        {
            float half = MapPx / 2f;
            return OffsetY + half + ((mx - half) * sin + (my - half) * cos) * MinimapMath.Fit;
        }

        /// <summary>A gradient vertex: the map position along the from-to axis decides the colour.</summary>
        int WedgeVertex(float x, float y, float fromX, float fromY, float toX, float toY,
                        Color32 hot, Color32 clear, float cos, float sin)
        {
            float dx = toX - fromX;
            float dy = toY - fromY;
            float lengthSq = dx * dx + dy * dy;
            // t is the projection of the point onto the from-to axis as a fraction of its length,
            // clamped to 0..1. Example: from (0,0) to (10,0), the point (5,3) gives 50/100 = 0.5,
            // halfway between hot and clear. A zero-length axis gives 0, which is fully hot.
            float t = lengthSq > 0f ? ((x - fromX) * dx + (y - fromY) * dy) / lengthSq : 0f;
            return mesh.Vertex(MapX(x, y, cos, sin), MapY(x, y, cos, sin), Color32.Lerp(hot, clear, Mathf.Clamp01(t)), 0f, 0f);
        }

        Color32 ChipColor(int item)
        {
            // Negative items, including the -1 meaning "no chip item", use the neutral colour.
            if (item < 0)
            {
                return ChipNeutral;
            }

            if (item >= chipColors.Length)
            {
                int old = chipColors.Length;
                // The table grows to exactly item + 1 entries. The new slots get alpha 0 so that
                // they are looked up on first use.
                Array.Resize(ref chipColors, item + 1);
                for (int i = old; i < chipColors.Length; i++)
                {
                    chipColors[i] = new Color32(0, 0, 0, 0);
                }
            }

            // Alpha 0 means the entry has not been filled. Forcing alpha to 255 means a looked-up
            // colour is never mistaken for an empty slot.
            if (chipColors[item].a == 0)
            {
                Color32 c = Icons.ItemColor(item);
                c.a = 255;
                chipColors[item] = c;
            }

            return chipColors[item];
        }

        /// <summary>
        /// Uploads the terrain mask as a bilinear texture, only when the mask changes.
        /// </summary>
        void BakeTerrain(byte[] mask)
        {
            // A null mask clears the reference, so the next non-null mask is always uploaded.
            if (mask == null)
            {
                terrainFrom = null;
                return;
            }

            // Skips the upload when the exact same array was baked and the texture still exists.
            if (ReferenceEquals(mask, terrainFrom) && terrainTexture != null)
            {
                return;
            }

            terrainFrom = mask;
            // The mask is taken to be square. Example: 16384 bytes gives size 128.
            int size = (int)Math.Round(Math.Sqrt(mask.Length));
            if (terrainTexture == null || terrainTexture.width != size)
            {
                if (terrainTexture != null)
                {
                    UnityEngine.Object.Destroy(terrainTexture);
                }

                terrainTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "minimap-terrain",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = UnityEngine.HideFlags.DontSave,
                };
            }

            // Mass and water cells get their own colours. Any other byte becomes fully
            // transparent, so bilinear filtering softens the coastlines.
            Color32[] px = new Color32[mask.Length];
            for (int i = 0; i < mask.Length; i++)
            {
                px[i] = mask[i] == MinimapFeed.TerrainMass ? TerrainMass
                    : mask[i] == MinimapFeed.TerrainWater ? TerrainWater
                    : new Color32(0, 0, 0, 0);
            }

            terrainTexture.SetPixels32(px);
            // Uploads the pixels without generating mipmaps, and keeps the texture readable for
            // the next SetPixels32.
            terrainTexture.Apply(false, false);
        }
    }

    /// <summary>
    /// Maps a structure type to the item whose colour its chip uses, by looking it up in a fixed
    /// table.
    /// </summary>
    internal static class MinimapChipItems
    {
        /// <summary>A structure type's chip item, -1 when it has none.</summary>
        public static int Of(int structureType)
        {
            // Types outside the table get -1, the same neutral value the table uses for unlisted
            // types.
            if (structureType < 0 || structureType >= Items.Length)
            {
                return -1;
            }

            return Items[structureType];
        }

        /// <summary>&lt;0 = neutral</summary>
        static readonly int[] Items = new int[]
        {
            -1, -1, 1, 2, 3, -1, -1, -1, -1, -1,
            -1, -1, -1, -1, -1, -1, -1, 5, 4, -1,
            -1, -1, -1, -1, -1, -1, -1, -1, -1, 8,
            9, -1, -1, 10, -1, -1, -1, -1, 12, 16,
            -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
            -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
            -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
            -1, -1, -1, -1, -1, -1, -1,
        };
    }

    /// <summary>
    /// A reusable bag of parallel fixed-capacity arrays, each with a count. The world feed refills
    /// it and the canvas reads it. Only the first Count entries of each array are meaningful, and
    /// push calls past capacity are ignored.
    /// </summary>
    public sealed class MinimapFeed
    {
        /// <summary>Excess entities are dropped.</summary>
        public const int HostileCapacity = 1024;
        public const int StructureCapacity = 1024;
        public const int PingCapacity = 24;

        /// <summary>
        /// The side length of the baked terrain mask, so it holds 128 * 128 cells whatever the map
        /// size.
        /// </summary>
        public const int TerrainRes = 128;
        public const byte TerrainMass = 1;
        public const byte TerrainWater = 2;

        /// <summary>0 until a map is known.</summary>
        public int MapSize;

        /// <summary><see cref="TerrainRes"/>² mask, indexed <c>z * TerrainRes + x</c>. Null before a map is known.</summary>
        public byte[] Terrain;

        /// <summary>
        /// Interleaved x, y pairs in world units. Entry i sits at indices 2i and 2i + 1.
        /// </summary>
        public readonly float[] Hostiles = new float[HostileCapacity * 2];
        public int HostileCount;

        /// <summary>Detected enemies outside vision, drawn as outlines.</summary>
        public readonly float[] Blips = new float[HostileCapacity * 2];
        public int BlipCount;

        /// <summary>World coordinates per structure, for chips.</summary>
        public readonly float[] StructureX = new float[StructureCapacity];
        public readonly float[] StructureY = new float[StructureCapacity];

        /// <summary>Chip item by structure, or -1 for a neutral chip.</summary>
        public readonly int[] StructureItem = new int[StructureCapacity];
        public int StructureCount;

        public readonly float[] Pings = new float[PingCapacity * 2];
        /// <summary>A <see cref="PingCatalog"/> kind; shown in that kind's own colour, unlike the fixed hostile colour.</summary>
        public readonly int[] PingKinds = new int[PingCapacity];
        public readonly double[] PingBornMs = new double[PingCapacity];
        public int PingCount;

        /// <summary>HQ knowledge. <c>HqKnown</c> stays false until a map is known.</summary>
        public bool HqKnown;
        public float HqX;
        public float HqY;

        /// <summary>
        /// Room for four zones of four floats each: x, y, width and height.
        /// </summary>
        public readonly float[] ZoneRects = new float[4 * 4];
        /// <summary>One per commander zone: its trim colour.</summary>
        public readonly Color[] ZoneColors = new Color[4];
        public int ZoneCount;

        /// <summary>
        /// One threat value per map edge, indexed 0 to 3. The canvas turns each into a wedge alpha.
        /// </summary>
        public readonly float[] CorridorThreat = new float[4];

        /// <summary>Edges with inbound threat; the first one is drawn emphasised.</summary>
        public readonly System.Collections.Generic.List<int> InboundEdges = new System.Collections.Generic.List<int>(4);

        /// <summary>Screen corners in world x-z, TL/TR/BR/BL. Only valid when <see cref="ViewportKnown"/>.</summary>
        public readonly float[] Viewport = new float[8];
        public bool ViewportKnown;

        /// <summary>
        /// Only the counts are reset. The stale values in the arrays are overwritten by the next
        /// pushes.
        /// </summary>
        public void ClearMovers()
        {
            HostileCount = 0;
            BlipCount = 0;
        }

        /// <summary>
        /// Each Push method writes at the current count and then bumps it. Once capacity is
        /// reached, later entries for the frame are dropped silently.
        /// </summary>
        public void PushHostile(float x, float y)
        {
            if (HostileCount >= HostileCapacity)
            {
                return;
            }

            Hostiles[HostileCount * 2] = x;
            Hostiles[HostileCount * 2 + 1] = y;
            HostileCount++;
        }

        public void PushBlip(float x, float y)
        {
            if (BlipCount >= HostileCapacity)
            {
                return;
            }

            Blips[BlipCount * 2] = x;
            Blips[BlipCount * 2 + 1] = y;
            BlipCount++;
        }

        public void PushStructure(float x, float y, int item)
        {
            if (StructureCount >= StructureCapacity)
            {
                return;
            }

            StructureX[StructureCount] = x;
            StructureY[StructureCount] = y;
            StructureItem[StructureCount] = item;
            StructureCount++;
        }

        public void PushPing(float x, float y, int kind, double bornMs)
        {
            if (PingCount >= PingCapacity)
            {
                return;
            }

            Pings[PingCount * 2] = x;
            Pings[PingCount * 2 + 1] = y;
            PingKinds[PingCount] = kind;
            PingBornMs[PingCount] = bornMs;
            PingCount++;
        }

        public void SetViewport(float[] quad)
        {
            // Copies exactly eight floats, so the caller's array can be reused. Any call marks the
            // viewport as known from then on.
            Array.Copy(quad, Viewport, 8);
            ViewportKnown = true;
        }

        /// <summary>Belts, splitters and type 32 get no minimap marker.</summary>
        public static bool IsDrawnStructure(int type)
        {
            return !Perimeter.Sim.TypeTables.IsBeltTileType(type) && !Perimeter.Sim.TypeTables.IsSplitterType(type) && type != (int)Perimeter.Sim.StructureType.Conduit;
        }

        /// <summary>Downsamples the classification and water grids: a majority of land marks mass, a quarter of water marks water.</summary>
        public static byte[] BuildTerrainMask(byte[] classification, int size, int resolution, byte[] water)
        {
            byte[] mask = new byte[resolution * resolution];
            for (int tz = 0; tz < resolution; tz++)
            {
                // Each mask cell covers the source cells from z0 up to z1. Keeping z1 at least z0
                // + 1 gives every cell one source cell even when the map is smaller than the
                // resolution. Example: size 64 at resolution 128 maps cells 0 and 1 to source row
                // 0.
                int z0 = tz * size / resolution;
                int z1 = Math.Max(z0 + 1, (tz + 1) * size / resolution);
                for (int tx = 0; tx < resolution; tx++)
                {
                    int x0 = tx * size / resolution;
                    int x1 = Math.Max(x0 + 1, (tx + 1) * size / resolution);
                    int rb = 0;
                    int water2 = 0;
                    int total = 0;
                    for (int z = z0; z < z1; z++)
                    {
                        for (int x = x0; x < x1; x++)
                        {
                            // Indices past a grid's length still count toward total, but they
                            // count as neither land nor water.
                            int i = z * size + x;
                            total++;
                            if (classification != null && i < classification.Length && classification[i] != 0)
                            {
                                rb++;
                            }

                            if (water != null && i < water.Length && water[i] == 1)
                            {
                                water2++;
                            }
                        }
                    }

                    // Mass wins over water. Example: with 512 → 128, each cell holds 16 sources,
                    // so 9 land cells mark mass and otherwise 4 water cells mark water.
                    mask[tz * resolution + tx] = rb * 2 > total ? TerrainMass
                        : water2 * 4 >= total ? TerrainWater : (byte)0;
                }
            }

            return mask;
        }
    }

    /// <summary>
    /// Keeps ping marks across frames. Fill copies the ones still alive into a feed.
    /// </summary>
    public sealed class MinimapPings
    {
        public const int MaxLivePerPlayer = 3;
        /// <summary>
        /// Marks are dropped once their age reaches LifetimeMs. The canvas starts fading them
        /// FadeMs earlier.
        /// </summary>
        public const double LifetimeMs = 8000;
        public const double FadeMs = 1200;

        struct Mark
        {
            public string Player;
            public float X;
            public float Y;
            public int Kind;
            public double BornMs;
        }

        readonly System.Collections.Generic.List<Mark> marks = new System.Collections.Generic.List<Mark>(MinimapFeed.PingCapacity);

        public int Count => marks.Count;

        /// <summary>The oldest of the player's own marks is recycled once they place a fourth.</summary>
        public void Place(string player, int kind, float x, float y, double nowMs)
        {
            // A null player is stored as the empty string, so all such pings count against one
            // shared per-player limit.
            player = player ?? "";
            int own = 0;
            int oldest = -1;
            for (int i = 0; i < marks.Count; i++)
            {
                if (marks[i].Player != player)
                {
                    continue;
                }

                own++;
                if (oldest < 0 || marks[i].BornMs < marks[oldest].BornMs)
                {
                    oldest = i;
                }
            }

            // Example: with three live marks, the player's fourth placement removes the one with
            // the smallest BornMs before the new one is added.
            if (own >= MaxLivePerPlayer && oldest >= 0)
            {
                marks.RemoveAt(oldest);
            }

            // When the whole list is full, the first entry, which was added earliest, makes room.
            // This keeps the count within the feed's ping capacity.
            if (marks.Count >= MinimapFeed.PingCapacity)
            {
                marks.RemoveAt(0);
            }

            marks.Add(new Mark { Player = player, X = x, Y = y, Kind = kind, BornMs = nowMs });
        }

        /// <summary>Drops expired marks, then copies the rest into the feed.</summary>
        public void Fill(MinimapFeed feed, double nowMs)
        {
            // The loop walks backward so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                if (nowMs - marks[i].BornMs >= LifetimeMs)
                {
                    marks.RemoveAt(i);
                }
            }

            // The feed's pings are rebuilt from scratch on every call, so removed marks vanish
            // from the feed too.
            feed.PingCount = 0;
            for (int i = 0; i < marks.Count; i++)
            {
                Mark m = marks[i];
                feed.PushPing(m.X, m.Y, m.Kind, m.BornMs);
            }
        }

        public void Clear()
        {
            marks.Clear();
        }
    }

    /// <summary>
    /// Fills a MinimapFeed once per call from World, CommanderZones, the ping events and the active
    /// camera rig. Terrain, HQ and the ping reset only happen when the map object changes.
    /// </summary>
    public sealed class MinimapWorldFeed
    {
        /// <summary>
        /// The map object the current terrain mask was built from, compared by reference.
        /// </summary>
        MapInfo terrainFrom;
        /// <summary>
        /// A per-type cache of chip items. int.MaxValue marks an unfilled slot and int.MinValue
        /// marks a type that draws no chip.
        /// </summary>
        int[] chipItems = new int[0];
        readonly float[] quad = new float[8];
        /// <summary>
        /// How far along the camera ray a corner is placed when it does not meet the ground plane.
        /// </summary>
        const float RunawayReach = 4096f;
        readonly Color[] trim = new Color[4];

        readonly MinimapPings pings = new MinimapPings();
        public MinimapPings Pings => pings;

        /// <summary>
        /// Drawn from the same <see cref="MapInfo"/>/<see cref="World.Entities"/> the rest of the world uses,
        /// so the minimap can never disagree with the field.
        /// </summary>
        public void Fill(MinimapFeed feed, double nowMs)
        {
            MapInfo map = World.Map;
            if (map is null)
            {
                // With no map, the feed is emptied so that the canvas draws nothing. The cleared
                // terrainFrom makes the next map rebuild everything.
                feed.MapSize = 0;
                feed.Terrain = null;
                terrainFrom = null;
                feed.ClearMovers();
                feed.StructureCount = 0;
                return;
            }

            // A different map object triggers a fresh terrain mask and HQ position. It also clears
            // the pings, so marks from the old map do not carry over.
            if (!ReferenceEquals(map, terrainFrom))
            {
                terrainFrom = map;
                feed.MapSize = map.Size;
                feed.Terrain = MinimapFeed.BuildTerrainMask(map.Classification, map.Size, MinimapFeed.TerrainRes, map.Water);
                feed.HqKnown = true;
                feed.HqX = map.HqX;
                feed.HqY = map.HqY;
                pings.Clear();
            }

            FillZones(feed);
            FillEntities(feed);
            // Newly placed pings are read before the copy, so they show up in this same call.
            ReadPings(nowMs);
            pings.Fill(feed, nowMs);
            FillViewport(feed);
        }

        void FillZones(MinimapFeed feed)
        {
            var zones = CommanderZones.All;
            CommanderZones.TrimColors(trim);

            // Capped at four to fit ZoneRects and ZoneColors.
            feed.ZoneCount = Math.Min(zones.Count, 4);
            for (int i = 0; i < feed.ZoneCount; i++)
            {
                CommanderZone z = zones[i];
                feed.ZoneRects[i * 4] = z.X;
                feed.ZoneRects[i * 4 + 1] = z.Y;
                feed.ZoneRects[i * 4 + 2] = z.W;
                feed.ZoneRects[i * 4 + 3] = z.H;
                // Masking with 3 keeps the index inside the four trim colours for any Axis value.
                feed.ZoneColors[i] = trim[z.Axis & 3];
            }
        }

        void FillEntities(MinimapFeed feed)
        {
            feed.ClearMovers();
            feed.StructureCount = 0;

            EntityTable entities = World.Entities;
            EntityRecord[] items = entities.Items;
            for (int i = 0; i < entities.Count; i++)
            {
                // Taken by ref so that the record is read in place from the entity array.
                ref EntityRecord e = ref items[i];
                if (e.Kind == EntityKind.Enemy)
                {
                    // Visible soldiers are hostiles; detected but unseen ones are blips.
                    if (World.VisibleAt(e.X, e.Y))
                    {
                        feed.PushHostile(e.X, e.Y);
                    }
                    else if (World.DetectedAt(e.X, e.Y))
                    {
                        feed.PushBlip(e.X, e.Y);
                    }
                }
                else if (e.Kind == EntityKind.Structure)
                {
                    int item = ChipItem(e.Type);
                    // int.MinValue means the type is not drawn at all. A result of -1 still pushes
                    // a chip, which then gets the neutral colour.
                    if (item != int.MinValue)
                    {
                        feed.PushStructure(e.X, e.Y, item);
                    }
                }
            }
        }

        /// <summary>A type's chip item, int.MinValue for none, memoised per type.</summary>
        int ChipItem(int type)
        {
            if (type < 0)
            {
                return int.MinValue;
            }

            if (type >= chipItems.Length)
            {
                int old = chipItems.Length;
                // The cache grows to at least type + 1 entries and at least doubles. Example: from
                // 41 entries, type 50 grows it to 82.
                Array.Resize(ref chipItems, Math.Max(type + 1, old * 2));
                for (int i = old; i < chipItems.Length; i++)
                {
                    chipItems[i] = int.MaxValue;
                }
            }

            int cached = chipItems[type];
            if (cached == int.MaxValue)
            {
                // Filled once per type. Belts, splitters and conduits become int.MinValue, and the
                // other types take their table item.
                cached = MinimapFeed.IsDrawnStructure(type) ? MinimapChipItems.Of(type) : int.MinValue;
                chipItems[type] = cached;
            }

            return cached;
        }

        void ReadPings(double nowMs)
        {
            GameEventQueue<Perimeter.Protocol.PingPlacedMessage> placed = GameEvents.PingsPlaced;
            for (int i = 0; i < placed.Count; i++)
            {
                ref Perimeter.Protocol.PingPlacedMessage ping = ref placed[i];
                // Every queued placement is recorded at the current time, not at any time carried
                // in the message.
                pings.Place(ping.PlayerId, (int)ping.Kind, (float)ping.X, (float)ping.Y, nowMs);
            }
        }

        void FillViewport(MinimapFeed feed)
        {
            CameraRig rig = CameraRig.Active;
            if (rig is null || rig.Camera == null)
            {
                return; // no camera: the viewport stays as it was
            }

            // The camera's own pixel size, not the panel's: these are the screen's corners.
            float width = rig.Camera.pixelWidth;
            float height = rig.Camera.pixelHeight;
            // Screen y counts up from the bottom, so (0, height) is the top-left. This produces
            // the TL, TR, BR, BL order the feed expects.
            Corner(rig, 0, 0f, height);
            Corner(rig, 1, width, height);
            Corner(rig, 2, width, 0f);
            Corner(rig, 3, 0f, 0f);
            feed.SetViewport(quad);
        }

        void Corner(CameraRig rig, int index, float sx, float sy)
        {
            Vector2 screen = new Vector2(sx, sy);
            // When the ground point cannot be found, as for a corner above the horizon, the point
            // RunawayReach along the ray stands in. The canvas clips it to the map later.
            if (!rig.ScreenOnPlane(screen, 0f, out Vector3 world))
            {
                rig.ScreenRay(screen, out Vector3 origin, out Vector3 direction);
                world = origin + direction * RunawayReach;
            }

            // Only x and z are kept, giving the ground-plane coordinates the minimap uses.
            quad[index * 2] = world.x;
            quad[index * 2 + 1] = world.z;
        }
    }
}
