using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>Where the floor meets the plants: one vent after another opening as live work pushes each branch of the precipitation
    /// pattern further than it has gone, the compute rooms growing with it.  A change of state, not a score: every input came from the
    /// server, the reveal is never replayed (it opens at the progress it arrived with), and a climber who joined mid-attempt gets the
    /// open that happened before them in one frame rather than an animation they missed.</summary>
    public static class CommanderZoneFeatures
    {
        public const float HatchHalf = 0.8f;
        public const float VentHalf = 1.42f;
        public const float GeoRadius = 0.94f;
        private const float GeoRim = 0.13f;
        private const float FrameWidth = 0.13f;
        private const float BarPeriod = 0.2f;
        private const float BarWidth = 0.11f;
        private const float SeamCore = 1.2f;
        private const float SeamReach = 4f;
        private const float DigStep = 0.5f;
        public const float MouthHalf = 0.42f;
        public const float MouthDepth = 0.55f;
        private const float MouthLip = 0.07f;
        private const float MouthBarPeriod = 0.14f;
        private const float MouthBarWidth = 0.045f;
        private const float TrimGap = 0.08f;
        public const int MarkerSize = 128;
        public const float MarkerHalf = 1.5f;
        private const float RingInner = 1.06f;
        private const float RingOuter = 1.22f;
        private const float HaloOuter = 1.48f;

        public const int TrenchSize = 64;
        public const float TrenchWidth = 0.95f;
        public const float TrenchLength = 1.15f;

        public static readonly Color32 Glow = new Color32(11, 227, 255, 255);
        public static readonly Color32 Geothermal = new Color32(255, 166, 52, 255);

        /// <summary>Everything the source wants from the floor, as topology rather than art: which treatment hatches ride which
        /// branch and where, and the engagement drops.</summary>
        public sealed class Set
        {
            public readonly List<BranchRef> Branches = new List<BranchRef>();
            public readonly List<Hatch> Hatches = new List<Hatch>();
            public readonly List<Edge> Edges = new List<Edge>();
            public readonly List<Mouth> Mouths = new List<Mouth>();
            public bool HasVent;
            public float VentX, VentY;
            public bool HasGeo;
            public float GeoX, GeoY;
            // an empty set does no pixel work
            public bool Empty { get { return Hatches.Count == 0 && Edges.Count == 0 && Mouths.Count == 0 && !HasVent && !HasGeo; } }
        }

        public sealed class BranchRef
        {
            public int Site;
            public int Branch;
            public float Length; // metres along the branch from its root to its tip
        }

        public sealed class Hatch
        {
            public int X, Y;
            public BranchRef Branch;
        }

        public sealed class Mouth
        {
            public int X, Y;
            // the way off the plate: one cell step
            public int OutX, OutY;
            public float Distance;
            public BranchRef Branch;
        }

        /// <summary>An engagement edge: the plate face a branch climbs over.  <see cref="Distance"/> is how far up the branch the
        /// edge sits.</summary>
        public struct Edge
        {
            // lower-left grid corner of the 1m segment, and whether it runs up (north) or along (east)
            public int X, Y;
            public bool Vertical;
            public float Distance;
            public BranchRef Branch;
        }

        public static Set Build(CommanderZone z, IReadOnlyList<GroundData.SubstrateSite> sites)
        {
            var set = new Set();
            // The two source features, placed by the server rather than derived here.
            if (z.HasSource)
            {
                set.HasVent = true;
                // The vent centre sits 1.5 m in from the source corner on both axes. The
                // geothermal centre sits 1 m in from the zone's vent corner.
                set.VentX = z.SourceX + 1.5f;
                set.VentY = z.SourceY + 1.5f;
            }
            if (z.HasVent)
            {
                set.HasGeo = true;
                set.GeoX = z.VentX + 1f;
                set.GeoY = z.VentY + 1f;
            }
            // an edge is several runs gone along the same line (a tip branch overlapping the shared flat for instance): the closest
            // climber wins, so the seam opens where anyone stands
            var lookup = new Dictionary<long, int>();
            foreach (GroundData.SubstrateSite site in sites)
            {
                for (int bi = 0; bi < site.Branches.Count; bi++)
                {
                    Vector2[] poly = site.Branches[bi];
                    // An empty branch has no tip and is skipped. A one-point branch has length 0
                    // and can still place a hatch.
                    if (poly.Length == 0) continue;
                    float length = 0f;
                    for (int i = 1; i < poly.Length; i++) length += Vector2.Distance(poly[i], poly[i - 1]);
                    var branch = new BranchRef { Site = site.Id, Branch = bi, Length = length };
                    bool used = false;

                    // treatment hatches ride the tip plate (the final stride of the cell path)
                    Vector2 tip = poly[poly.Length - 1];
                    // The hatch cell is the one containing the tip (floor), unlike the rounded
                    // corners the edge walk uses.
                    int tx = Mathf.FloorToInt(tip.x), ty = Mathf.FloorToInt(tip.y);
                    if (CommanderZoneFloor.PlateOn(z, tx, ty)) { set.Hatches.Add(new Hatch { X = tx, Y = ty, Branch = branch }); used = true; }

                    // engagement edges: every cell boundary the path steps across
                    int ctx = Mathf.RoundToInt(poly[0].x), cty = Mathf.RoundToInt(poly[0].y);
                    float along = 0f;
                    int inSign = -1, inX = 0, inY = 0;   // the cell direction stepped before each seam: the pad's engagement direction
                    for (int i = 1; i < poly.Length; i++)
                    {
                        Vector2 a = poly[i - 1], b = poly[i];
                        float seglen = Vector2.Distance(a, b);
                        // Samples are at most 0.25 m apart, so a 1.1 m piece takes 5.
                        int steps = Math.Max(1, Mathf.CeilToInt(seglen / 0.25f));
                        for (int s = 1; s <= steps; s++)
                        {
                            float t = (float)s / steps;
                            int nx = Mathf.RoundToInt(a.x + (b.x - a.x) * t), ny = Mathf.RoundToInt(a.y + (b.y - a.y) * t);
                            float dist = along + seglen * t;
                            // Each sample is reached one unit step at a time, larger axis first,
                            // so a sample that moves diagonally still yields two axis-aligned
                            // segments. Every segment takes the distance of the sample that
                            // reached it.
                            while (ctx != nx || cty != ny)
                            {
                                int dx = nx - ctx, dy = ny - cty;
                                int mdx = ctx, mdy = cty;
                                int stepX = 0, stepY = 0;
                                Edge e;
                                if (Math.Abs(dx) >= Math.Abs(dy))
                                {
                                    stepX = Math.Sign(dx);
                                    e = new Edge { X = Math.Min(ctx, ctx + stepX), Y = cty, Vertical = false, Distance = dist, Branch = branch };
                                    ctx += stepX;
                                }
                                else
                                {
                                    stepY = Math.Sign(dy);
                                    e = new Edge { X = ctx, Y = Math.Min(cty, cty + stepY), Vertical = true, Distance = dist, Branch = branch };
                                    cty += stepY;
                                }
                                int lit = OnPlates(z, e) ? 1 : 0;
                                // A mouth goes where the walk switches between on-plate and
                                // off-plate segments. inSign starts at -1, so the first segment
                                // never makes one. The corner must lie inside the zone, with
                                // inclusive bounds because these are grid corners, not cells.
                                if (inSign >= 0 && lit != inSign && mdx >= z.X && mdy >= z.Y && mdx <= z.X + z.W && mdy <= z.Y + z.H && !MouthNear(set, mdx, mdy))
                                {
                                    // Out always points off the plate. When leaving the plate it
                                    // is this step; when entering, it is the previous off-plate
                                    // step reversed.
                                    set.Mouths.Add(new Mouth { X = mdx, Y = mdy, Distance = dist, Branch = branch, OutX = lit == 0 ? stepX : -inX, OutY = lit == 0 ? stepY : -inY });
                                    used = true;
                                }
                                inSign = lit;
                                inX = stepX; inY = stepY;
                                if (lit == 0) continue;
                                // Bit 0 holds the orientation and Y starts at bit 1, so the
                                // east-running and north-running segments that leave one corner
                                // get different keys.
                                long key = ((long)e.X << 33) ^ ((long)e.Y << 1) ^ (e.Vertical ? 1L : 0L);
                                if (lookup.TryGetValue(key, out int at))
                                {
                                    // Edge is a struct and the list indexer returns a copy, so the
                                    // whole element is replaced rather than its Distance edited in
                                    // place.
                                    if (set.Edges[at].Distance > e.Distance) { set.Edges[at] = e; used = true; }
                                }
                                else { lookup[key] = set.Edges.Count; set.Edges.Add(e); used = true; }
                            }
                        }
                        along += seglen;
                    }
                    // Only branches that added a hatch, a mouth or a new or closer edge are kept. Bake's dug
                    // array is indexed in this list's order.
                    if (used) set.Branches.Add(branch);
                }
            }
            return set;
        }

        private static bool MouthNear(Set set, int x, int y)
        {
            foreach (Mouth other in set.Mouths)
                if (Math.Abs(other.X - x) + Math.Abs(other.Y - y) <= 2) return true;
            return false;
        }

        private static bool OnPlates(CommanderZone z, Edge e)
        {
            // A segment counts as on the plates if either cell beside it has a plate.
            return e.Vertical
                ? CommanderZoneFloor.PlateOn(z, e.X - 1, e.Y) || CommanderZoneFloor.PlateOn(z, e.X, e.Y)
                : CommanderZoneFloor.PlateOn(z, e.X, e.Y - 1) || CommanderZoneFloor.PlateOn(z, e.X, e.Y);
        }

        // Engaged branches open at the granularity the ground writes: the floor commits edits in DigStep cuts, and rendering a
        // substrate the floor cannot show would only turn an interpolation into a sliding artefact
        public static float Dug(float progress, float length)
        {
            // Cuts whole DigStep lengths only; progress 0.6 on a 3.7 m branch gives 2.22, floored
            // to 2.0. At progress 1 the full length is returned, even when it is not a multiple of
            // 0.5.
            return progress >= 1f ? length : Mathf.Floor(progress * length / DigStep) * DigStep;
        }

        /// <summary>Draw everything: rock ribbons for the engagement edges, hatch grates crossing it where the pads stand, and the
        /// mouth ducts.  Passes run in stated order so the grate's mouth shows over the seam rather than being cut into it.</summary>
        public static void Bake(CommanderZone z, Set set, float[] dug,
            bool[] open, Color32[] plates, Color32[] albedo, Color32[] emission, int t, bool[] trimCut = null)
        {
            // Every call rebuilds albedo and emission from nothing. Later passes overwrite albedo
            // and zero emission inside their own footprint before adding their glow, so pass order
            // decides what shows on top.
            System.Array.Clear(albedo, 0, albedo.Length);
            System.Array.Clear(emission, 0, emission.Length);
            if (trimCut != null) System.Array.Clear(trimCut, 0, trimCut.Length);
            int W = z.W * t, H = z.H * t;
            foreach (Edge e in set.Edges)
            {
                // dug is indexed like Set.Branches and open like Set.Hatches. plates, albedo,
                // emission and trimCut are all z.W*t by z.H*t, row-major, with t pixels per metre.
                float dugLength = dug[set.Branches.IndexOf(e.Branch)];
                // The 0.001 margin lets an edge at exactly the dug length light despite float
                // rounding.
                if (e.Distance > dugLength + 0.001f) continue;
                float lx = (e.X - z.X) * t, ly = (e.Y - z.Y) * t;
                // lx, ly and the seam distances are in pixels, so SeamReach and SeamCore are pixel
                // widths whatever t is.
                int reach = Mathf.CeilToInt(SeamReach);
                int minX = Mathf.FloorToInt(lx) - reach, maxX = Mathf.CeilToInt(lx + (e.Vertical ? 0 : t)) + reach;
                int minY = Mathf.FloorToInt(ly) - reach, maxY = Mathf.CeilToInt(ly + (e.Vertical ? t : 0)) + reach;
                for (int y = Math.Max(0, minY); y < Math.Min(H, maxY); y++)
                for (int x = Math.Max(0, minX); x < Math.Min(W, maxX); x++)
                {
                    int i = y * W + x;
                    if (plates[i].a == 0) continue;
                    float px = x + 0.5f, py = y + 0.5f;
                    float dist = e.Vertical
                        ? Dist(px, py, lx, ly, lx, ly + t)
                        : Dist(px, py, lx, ly, lx + t, ly);
                    if (dist >= SeamReach) continue;
                    // Squared falloff: 2 px from the segment gives 0.25, times 0.85 is about 0.21.
                    float g = 1f - dist / SeamReach; g *= g;
                    Max(ref emission[i], Glow, g * 0.85f);
                    if (dist < SeamCore) albedo[i] = new Color32(26, 120, 138, 255);
                }
            }
            for (int i = 0; i < set.Hatches.Count; i++)
            {
                Hatch h = set.Hatches[i];
                Grate(z, h.X + 0.5f, h.Y + 0.5f, HatchHalf, open[i], 1f, plates, albedo, emission, t, trimCut);
            }
            foreach (Mouth m in set.Mouths)
                Duct(z, m, MouthLit(set, m, dug), plates, albedo, emission, trimCut, t);
            if (set.HasVent)
                Grate(z, set.VentX, set.VentY, VentHalf, true, MarkerHalf, plates, albedo, emission, t, trimCut);
            if (set.HasGeo)
                RoundVent(z, set.GeoX, set.GeoY, plates, albedo, emission, t, trimCut);
        }

        // The geothermal feature: a round vent with a ribbed rim around a barred black core.
        private static void RoundVent(CommanderZone z, float cx, float cy, Color32[] plates, Color32[] albedo, Color32[] emission, int t, bool[] trimCut)
        {
            int W = z.W * t, H = z.H * t;
            var copper = new Color32(255, 128, 48, 255);
            const float Half = 1.02f;
            int minX = Mathf.FloorToInt((cx - Half - z.X) * t), maxX = Mathf.CeilToInt((cx + Half - z.X) * t);
            int minY = Mathf.FloorToInt((cy - Half - z.Y) * t), maxY = Mathf.CeilToInt((cy + Half - z.Y) * t);
            for (int y = Math.Max(0, minY); y < Math.Min(H, maxY); y++)
            for (int x = Math.Max(0, minX); x < Math.Min(W, maxX); x++)
            {
                int i = y * W + x;
                if (plates[i].a == 0) continue;
                float px = z.X + (x + 0.5f) / t - cx, py = z.Y + (y + 0.5f) / t - cy;
                float r = Mathf.Sqrt(px * px + py * py);
                // The trim cut reaches 1.02, which is GeoRadius plus a 0.08 gap.
                if (trimCut != null && r < Half) trimCut[i] = true;
                if (r > GeoRadius) continue;
                emission[i] = new Color32(0, 0, 0, 0);
                if (GeoRadius - r < GeoRim)
                {
                    float banding = GeoRadius - r < 0.025f ? 36f : px + py < 0f ? 130f : 100f;
                    // dotted radial ribs around the rim
                    float rim = Mathf.Atan2(py, px), spin = rim / (2f * Mathf.PI) * 8f;
                    // spin counts eighths of a turn. Its offset from the nearest whole eighth,
                    // times pi/4, gives radians, and times 0.875 (the rim's mid radius, GeoRadius
                    // - GeoRim/2) gives metres of arc. Each of the 8 ribs is therefore a dot about
                    // 0.033 m in radius (sqrt 0.0011).
                    float dot = (spin - Mathf.Round(spin)) * (Mathf.PI / 4f) * 0.875f;
                    float lift = GeoRadius - r - GeoRim * 0.5f;
                    if (dot * dot + lift * lift < 0.0011f) banding = 162f;
                    albedo[i] = new Color32((byte)banding, (byte)(banding + 4), (byte)(banding + 8), 255);
                }
                else
                {
                    // Bars every 0.19 m, each 0.07 wide with its first 0.016 lit, stopping 0.13
                    // short of the rim.
                    float pipe = Mathf.Repeat(py + GeoRadius, 0.19f);
                    float vign = Mathf.Clamp01(r / (GeoRadius - 0.13f));
                    if (pipe < 0.07f && Mathf.Abs(px) < GeoRadius - 0.13f)
                    {
                        float g = pipe < 0.016f ? 112f : 78f;
                        albedo[i] = new Color32((byte)g, (byte)(g + 3), (byte)(g + 5), 255);
                    }
                    else
                    {
                        // The core darkens towards the centre while the copper glow strengthens: 8
                        // and 0.22 at the centre, 30 and 0 at r = 0.81.
                        float core = Mathf.Lerp(8f, 30f, vign);
                        albedo[i] = new Color32((byte)(core + 4), (byte)core, (byte)(core - 2), 255);
                        Max(ref emission[i], copper, 0.22f * (1f - vign));
                    }
                }
            }
        }

        public static bool MouthLit(Set set, Mouth m, float[] dug)
        {
            // Uses the same lookup and margin as the seams, so a mouth opens together with the
            // edge at its distance.
            return m.Distance <= dug[set.Branches.IndexOf(m.Branch)] + 0.001f;
        }

        private static void Duct(CommanderZone z, Mouth m, bool lit, Color32[] plates, Color32[] albedo, Color32[] emission, bool[] trimCut, int t)
        {
            int W = z.W * t, H = z.H * t;
            // (-OutY, OutX) is Out turned a quarter turn. across runs along the mouth face, and
            // depth runs into the plate, away from Out.
            float ax = -m.OutY, ay = m.OutX;   // along the duct
            float trim2 = Mathf.Max(MouthHalf, MouthDepth) + TrimGap + 0.1f;
            int minX = Mathf.FloorToInt((m.X - trim2 - z.X) * t), maxX = Mathf.CeilToInt((m.X + trim2 - z.X) * t);
            int minY = Mathf.FloorToInt((m.Y - trim2 - z.Y) * t), maxY = Mathf.CeilToInt((m.Y + trim2 - z.Y) * t);
            for (int y = Math.Max(0, minY); y < Math.Min(H, maxY); y++)
            for (int x = Math.Max(0, minX); x < Math.Min(W, maxX); x++)
            {
                int i = y * W + x;
                if (plates[i].a == 0) continue;
                float px = z.X + (x + 0.5f) / t - m.X, py = z.Y + (y + 0.5f) / t - m.Y;
                float across = px * ax + py * ay;
                float depth = -(px * m.OutX + py * m.OutY);
                // The trim spans 0.5 either side of the mouth, which is one whole cell, and has no
                // lower bound on depth.
                if (trimCut != null && Mathf.Abs(across) <= 0.5f && depth <= MouthDepth + TrimGap) trimCut[i] = true;
                if (Mathf.Abs(across) > MouthHalf || depth < 0f || depth > MouthDepth) continue;
                emission[i] = new Color32(0, 0, 0, 0);
                if (Mathf.Abs(across) > MouthHalf - MouthLip || depth > MouthDepth - MouthLip)
                {
                    // the lip: brighter at the far end
                    float bright = depth > MouthDepth - MouthLip ? 132f : 110f;
                    albedo[i] = new Color32((byte)bright, (byte)(bright + 5), (byte)(bright + 9), 255);
                }
                else if (Mathf.Repeat(across + MouthHalf, MouthBarPeriod) < MouthBarWidth)
                {
                    // bars over the throat
                    const float bright = 76f;
                    albedo[i] = new Color32((byte)bright, (byte)(bright + 5), (byte)(bright + 9), 255);
                }
                else
                {
                    albedo[i] = lit ? new Color32(14, 52, 60, 255) : new Color32(9, 12, 14, 255);
                    // Glow is 0.9 at the opening, falling to 0.45 at the far end.
                    if (lit) Max(ref emission[i], Glow, 0.45f + 0.45f * (1f - depth / MouthDepth));
                }
            }
        }

        // the geothermal marker: a ring, with a faint glow inside it and a halo just past it
        public static void BakeMarker(Color32[] albedo, Color32[] emission)
        {
            for (int my = 0; my < MarkerSize; my++)
            for (int mx = 0; mx < MarkerSize; mx++)
            {
                // 128 pixels span plus or minus 1.5 m, about 0.023 m each.
                float px = ((mx + 0.5f) / MarkerSize - 0.5f) * 2f * MarkerHalf;
                float py = ((my + 0.5f) / MarkerSize - 0.5f) * 2f * MarkerHalf;
                float r = Mathf.Sqrt(px * px + py * py);
                int mi = my * MarkerSize + mx;
                // Every pixel is written, so the MarkerSize-squared arrays need no clearing first.
                albedo[mi] = new Color32(0, 0, 0, 0);
                emission[mi] = new Color32(0, 0, 0, 0);
                // Four diagonal ticks where |px| is close to |py|, running from the ring's outer
                // edge out to 1.38 and 0.05 wide across the diagonal.
                bool squareMark = Mathf.Abs(Mathf.Abs(px) - Mathf.Abs(py)) / 1.4142f < 0.05f && r >= RingOuter && r < 1.38f;
                if ((r >= RingInner && r <= RingOuter) || squareMark)
                {
                    float d = Mathf.Min(r - RingInner, RingOuter - r);
                    bool top = !squareMark && d < 0.025f;
                    albedo[mi] = top ? new Color32(40, 26, 10, 255) : Geothermal;
                    float w = top ? 0.2f : 0.75f;
                    emission[mi] = new Color32((byte)(Geothermal.r * w), (byte)(Geothermal.g * w), (byte)(Geothermal.b * w), 255);
                    continue;
                }
                // The inner fade runs from GeoRadius up to the ring, the outer one from the ring
                // out to HaloOuter. Halo albedo alpha peaks at 15 (6 %).
                float fade = r < RingInner ? Mathf.Clamp01((r - GeoRadius) / (RingInner - GeoRadius)) : Mathf.Clamp01((HaloOuter - r) / (HaloOuter - RingOuter));
                if (fade <= 0f) continue;
                float glow = 0.18f * fade * fade;
                emission[mi] = new Color32((byte)(Geothermal.r * glow), (byte)(Geothermal.g * glow), (byte)(Geothermal.b * glow), 255);
                albedo[mi] = new Color32(Geothermal.r, Geothermal.g, Geothermal.b, (byte)(255f * 0.06f * fade));
            }
        }

        // the climb ramp's band: opaque at its near end, softening along its length; its sides feather to alpha zero
        public static void BakeTrench(Color32[] albedo)
        {
            for (int ty = 0; ty < TrenchSize; ty++)
            {
                float v = (ty + 0.5f) / TrenchSize;
                // Opacity is gone by three quarters of the length.
                float climb = 1f - Mathf.SmoothStep(0f, 1f, v / 0.75f);
                float width = Mathf.Lerp(MouthHalf, BarPeriod, v);
                for (int tx = 0; tx < TrenchSize; tx++)
                {
                    float u = Mathf.Abs((tx + 0.5f) / TrenchSize - 0.5f);
                    // Sides start to feather at 0.55 of width and reach zero at width. At the near
                    // end width is 0.42, so the band is solid to u = 0.231 and clear from 0.42.
                    float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - width * MouthDepth) / (width * 0.45f)));
                    float grain = 0.85f + 0.3f * Hash01(tx, ty);
                    float a = Mathf.Clamp01(climb * edge * 0.92f * grain);
                    albedo[ty * TrenchSize + tx] = new Color32(16, 20, 22, (byte)(255f * a));
                }
            }
        }

        private static float Hash01(int x, int y)
        {
            // an integer mix, so the grain reads the same on every runtime
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // Dividing the uint by 2^32 keeps the result in [0, 1), so grain runs from 0.85 to
            // 1.15.
            return (uint)(h ^ (int)((uint)h >> 16)) / 4294967296f;
        }

        /// <summary>A square grating of half-size <paramref name="half"/> over
        /// (<paramref name="cx"/>, <paramref name="cy"/>): a framed rim, and inside it either glowing slots between bars (open)
        /// or a closed cross-hatch.</summary>
        private static void Grate(CommanderZone z, float cx, float cy, float half, bool isOpen, float scale, Color32[] plates,
            Color32[] albedo, Color32[] emission, int t, bool[] trimCut)
        {
            int W = z.W * t, H = z.H * t;
            float rim = FrameWidth * scale, pitch = BarPeriod * scale, width = BarWidth * scale;
            float trim = half + TrimGap;
            int minX = Mathf.FloorToInt((cx - trim - z.X) * t), maxX = Mathf.CeilToInt((cx + trim - z.X) * t);
            int minY = Mathf.FloorToInt((cy - trim - z.Y) * t), maxY = Mathf.CeilToInt((cy + trim - z.Y) * t);
            for (int y = Math.Max(0, minY); y < Math.Min(H, maxY); y++)
            for (int x = Math.Max(0, minX); x < Math.Min(W, maxX); x++)
            {
                int i = y * W + x;
                if (plates[i].a == 0) continue;
                float px = z.X + (x + 0.5f) / t - cx, py = z.Y + (y + 0.5f) / t - cy;
                // Contours of depth are squares; depth is negative outside the grating.
                float depth = half - Mathf.Max(Mathf.Abs(px), Mathf.Abs(py));  // distance to the nearest edge (manhattan-ish square)
                if (trimCut != null && depth > -TrimGap) trimCut[i] = true;   // inside the square plus the trim gap
                if (depth < 0f) continue;
                emission[i] = new Color32(0, 0, 0, 0);
                if (depth < rim)
                {
                    float bank = depth < 0.03f ? 38f : px + py < 0f ? 132f : 104f;
                    // the rim's corner dots
                    float rimCorner = (Mathf.Abs(px) - (half - rim * 0.5f)), rimDiag = (Mathf.Abs(py) - (half - rim * 0.5f));
                    // Corner dots sit on the frame's centre line at each corner, with radius
                    // 0.04*scale.
                    if (rimCorner * rimCorner + rimDiag * rimDiag < 0.0016f * scale * scale) bank = 160f;
                    albedo[i] = new Color32((byte)bank, (byte)(bank + 4), (byte)(bank + 8), 255);
                    if (isOpen && depth < rim * 0.3f) Max(ref emission[i], Glow, 0.25f);
                    continue;
                }
                if (isOpen)
                {
                    float column = Mathf.Repeat(py + half, pitch);
                    if (column < width)
                    {
                        float edge = column < 0.02f * scale ? 118f : 86f; // lit edge per bar
                        albedo[i] = new Color32((byte)edge, (byte)(edge + 5), (byte)(edge + 9), 255);
                    }
                    else
                    {
                        // slot floor: bright teal glow
                        albedo[i] = new Color32(14, 52, 60, 255);
                        // Slot glow ramps from 0.55 at the rim to 0.95 once 0.25*scale inside it.
                        float strength = Mathf.Clamp01((depth - rim) / (0.25f * scale));
                        Max(ref emission[i], Glow, 0.55f + 0.4f * strength);
                    }
                }
                else
                {
                    // closed: a thin cross-hatch
                    float a = (px + py) * 7.07f, b = (px - py) * 7.07f;
                    float fa = a - Mathf.Floor(a) - 0.5f, fb = b - Mathf.Floor(b) - 0.5f;
                    float bar = Mathf.Abs(fa) < 0.12f && Mathf.Abs(fb) < 0.32f ? 112f : 80f;
                    if (Mathf.Abs(px) < 0.012f) bar = 34f;  // the axis bar
                    albedo[i] = new Color32((byte)bar, (byte)(bar + 5), (byte)(bar + 10), 255);
                }
            }
        }

        private static float Dist(float px, float py, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay;
            float lensq = vx * vx + vy * vy;
            // Segments passed here are always t pixels long, so lensq is never zero.
            float h = Mathf.Clamp01(((px - ax) * vx + (py - ay) * vy) / lensq);
            float dx = px - (ax + vx * h), dy = py - (ay + vy * h);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static void Max(ref Color32 into, Color32 color, float strength)
        {
            // strength must stay within 0..1 for the products to fit a byte; every caller here
            // passes at most 0.95. Channels take the maximum, so overlapping glows never add up,
            // and alpha is always 255.
            byte r = (byte)(color.r * strength), g = (byte)(color.g * strength), b = (byte)(color.b * strength);
            into = new Color32((byte)Math.Max(into.r, r), (byte)Math.Max(into.g, g), (byte)Math.Max(into.b, b), 255);
        }
    }
}
