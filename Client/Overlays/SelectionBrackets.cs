using System;
using Perimeter.Client.Game;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;
namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// The persistent SELECTION MARKERS: slim white corner brackets tracing each selected thing's footprint:
    /// a selected structure's footprint, a selected mover's or node's model span, a selected tile, a coal strip
    /// (2x2) and a meteor field (2.32x2.32). Each corner stub is the <see cref="BracketRules"/> fraction of its edge.
    /// </summary>
    public sealed class SelectionBrackets : IOverlay
    {
        /// <summary>Lift above the ground.</summary>
        const float Lift = 0.02f;
        const float Opacity = 0.9f;

        MeshBatch _lines;
        /// <summary>
        /// int.MinValue means no key has been built yet; the string is rebuilt only when the pool
        /// id changes, not every frame.
        /// </summary>
        int _poolId = int.MinValue; string _poolKey;

        public int Count { get; private set; }

        public void Init()
        {
            _lines = new MeshBatch("SelectionBrackets", OverlayDraw.Vertex("SelectionBrackets", OverlayQueue.Brackets, false, CullMode.Off, true, 0f, false, false), MeshTopology.Lines);
        }

        public void Frame(in OverlayFrame f)
        {
            Count = 0;
            // Begin and End run even with no state or selection, so last frame's brackets are
            // cleared.
            _lines.Begin();
            var ui = f.State;
            if (ui != null)
            {
                var sel = ui.Selection;
                switch (sel.Kind)
                {
                    case SelectionKind.Entities: Entities(sel, f.IconMode); break;
                    // A node cell is bracketed as a 1x1 box centred on the cell (+0.5).
                    case SelectionKind.Node: Box(sel.NodeX + 0.5f, sel.NodeY + 0.5f, 1f, 1f); break;
                    // The coal origin is a corner cell; +1 centres the 2x2 box on the strip.
                    case SelectionKind.CoalSpot: Box(sel.CoalX + 1f, sel.CoalY + 1f, 2f, 2f); break;
                    case SelectionKind.Pool: Pool(sel.PoolId); break;
                }
            }
            _lines.End();
        }

        void Entities(Selection sel, bool iconMode)
        {
            var table = World.Entities;
            for (int i = 0; i < sel.Entities.Count; i++)
            {
                int ix;
                if (!table.TryGetIndex(sel.Entities[i].Id, out ix)) continue;
                ref var r = ref table[ix];
                switch (r.Kind)
                {
                    case EntityKind.Structure:
                    {
                        int rot = OverlayGeometry.FootRot(in r);
                        var c = OverlayGeometry.StructureCentreWorld(in r);
                        var fp = OverlayGeometry.Footprint(r.Type, rot);
                        Box(c.x, c.z, fp.x, fp.y);
                        break;
                    }
                    case EntityKind.Unit:
                    case EntityKind.Enemy:
                        if (iconMode || (r.Kind == EntityKind.Enemy && !World.VisibleAt(r.X, r.Y))) break; // iconMode: no footprints; hidden: no icon, no brackets
                        var span = OverlayGeometry.ModelSpan(r.Type);
                        Box(r.X, r.Y, span.x, span.y);
                        break;
                    // Nodes are bracketed by model span even in icon mode.
                    case EntityKind.Corpse:
                    {
                        var nodeSpan = OverlayGeometry.ModelSpan(r.Type);
                        Box(r.X, r.Y, nodeSpan.x, nodeSpan.y);
                        break;
                    }
                }
            }
        }

        void Pool(int id)
        {
            var state = GameBuild.StateSource != null ? GameBuild.StateSource() : null;
            if (state == null || state.meteorFields == null) return;
            if (_poolId != id) { _poolId = id; _poolKey = id.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            MeteorFieldState pool;
            // A missing or null field draws no box.
            if (!state.meteorFields.TryGetValue(_poolKey, out pool) || pool == null) return;
            // The 2.32 square is centred on the field's origin cell.
            Box((float)pool.x + 0.5f, (float)pool.y + 0.5f, 2.32f, 2.32f);
        }

        /// <summary>One footprint bracket: at each of the 8 corners (4 on the ground, 4 lifted <see cref="BracketRules.Height"/>) one stub along each horizontal edge, the stubs at BracketRules.Stub of their edge, plus a vertical stub toward the other level. One 2-index line per segment: 24 lines per box.</summary>
        void Box(float x, float z, float w, float h)
        {
            // Count counts boxes, not lines.
            Count++;
            // The ground is sampled once at the floored centre, so on a slope all eight corners
            // share that one level.
            float ground = World.HeightAt(Mathf.Floor(x), Mathf.Floor(z)) + Lift;
            float hx = w * 0.5f, hz = h * 0.5f;
            // With Height 1.4 the vertical stub is min(0.3, 0.476) = 0.3; a 0.5-wide edge gets
            // min(0.3, 0.17) = 0.17.
            float stubX = BracketRules.Stub(w), stubZ = BracketRules.Stub(h), lift = BracketRules.Stub(BracketRules.Height);
            var color = new Color(1f, 1f, 1f, Opacity);
            // 2 x-sides x 2 levels x 2 z-sides = 8 corners, 3 lines each.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int t = 0; t <= 1; t++)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        float cx = x + sx * hx, cy = ground + t * BracketRules.Height, cz = z + sz * hz;
                        var post = OverlayDraw.W(cx, cy, cz);
                        // -sx and -sz point each stub inward along its edge.
                        _lines.Line(post, OverlayDraw.W(cx - sx * stubX, cy, cz), color);
                        _lines.Line(post, OverlayDraw.W(cx, cy, cz - sz * stubZ), color);
                        // Ground-level stubs rise and upper-level stubs drop, so they point toward
                        // each other.
                        _lines.Line(post, OverlayDraw.W(cx, cy + (t == 0 ? lift : -lift), cz), color);
                    }
        }

        public int Submit(Camera camera) { return _lines.Submit(); }

        public void Shutdown()
        {
            if (_lines != null) _lines.Release();
        }
    }

    /// <summary>The bracket-family rules: corner stub = BracketRules.Stub(edge) = min(<see cref="BracketRules.StubLength"/>, edge x StubMaxFraction).</summary>
    public static class BracketRules
    {
        /// <summary>Height of the upper bracket level above the ground.</summary>
        public const float Height = 1.4f;

        /// <summary>Stub leg: min(0.3 units, edge x 34%).</summary>
        public const float StubLength = 0.3f;
        public const float StubMaxFraction = 0.34f;

        /// <summary>
        /// Stub(2) = min(0.3, 0.68) = 0.3; Stub(0.5) = 0.17.
        /// </summary>
        public static float Stub(float edge) { return Mathf.Min(StubLength, edge * StubMaxFraction); }
    }
}
