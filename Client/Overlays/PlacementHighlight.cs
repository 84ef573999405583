using System.Collections.Generic;

using Perimeter.Client.Game;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Placement guidance: while a building is armed, light the cells it
    /// must sit on. A substrate structure lights its site origins, a
    /// generator every coal spot it may use and a node structure every
    /// node of its resource. Rebuilt on arming and when the occupancy set
    /// changes - the determination itself lives in RulesClient.Validate.
    /// </summary>
    public sealed class PlacementHighlight : IOverlay
    {
        // A faint pulse, two seconds up and back, never more than a glow.
        const float PulseMin = 0.30f;
        const float PulseMax = 0.75f;
        const float PulsePeriodS = 2f;
        /// <summary>
        /// An arming change rebuilds at once; a changed occupancy signature alone rebuilds at most
        /// once per 500 ms.
        /// </summary>
        const double RefreshMinMs = 500;

        GroundOverlayLayer _layer;
        readonly List<int> _lit = new List<int>(256);
        readonly List<int> _next = new List<int>(256);
        int _armed = -1;
        /// <summary>
        /// Starts at a value the live signature is not expected to hold, so the first check after
        /// arming sees a change.
        /// </summary>
        int _signature = int.MinValue;
        double _lastRefresh = double.NegativeInfinity;
        float _pulse;

        public int LitCount => _lit.Count;

        public void Init()
        {
            _layer = new GroundOverlayLayer("PlacementHighlight", 0.07f, OverlayQueue.GroundTiles);
            _armed = -1;
            _lit.Clear();
        }

        // Which way a structure of type is bound to the map, or null.
        public static string KindOf(int type)
        {
            if (type < 0) return null;
            // Type 71 is not a collector, so Collect lights its branch tips rather than the one-in
            // offset.
            if (TypeTables.IsSubstrateCollector(type) || type == (int)StructureType.SubstrateSubstation) return "substrate";
            if (TypeTables.IsCoalSpotBound(type)) return "coal";
            // Metal and crystal structures both bind to node cells; the
            // resource string picks which.
            return TypeTables.NodeBoundResource(type);
        }

        public void Frame(in OverlayFrame f)
        {
            // Anything but Build mode proposes -1, which KindOf maps to null.
            int proposed = f.State != null && f.State.Mode.Kind == ModeKind.Build
                ? f.State.Mode.StructureType : -1;
            string kind = KindOf(proposed);
            if (kind == null)
            {
                // Recorded even for an unbound type, so re-arming a bound type later counts as an
                // arming change and rebuilds.
                _armed = proposed;
                // Passing a null kind only clears the previously lit texels; nothing new is
                // painted.
                if (_lit.Count > 0) Write(null, _next);
                _layer.Visible = false;
                return;
            }
            int sig = OverlayRules.StructureSignature;
            bool armChanged = proposed != _armed;
            if (armChanged) _pulse = 0f; // each arming starts at dim
            if (armChanged || (sig != _signature && f.NowMs - _lastRefresh >= RefreshMinMs))
            {
                RulesClient client = OverlayRules.Client;
                if (client != null)
                {
                    // State is committed only once a client exists, so with no client the arming
                    // change stays pending and is retried next frame.
                    _armed = proposed;
                    _signature = sig;
                    _lastRefresh = f.NowMs;
                    Collect(client, proposed, kind, _next);
                    Write(kind, _next);
                }
            }
            _layer.Visible = _lit.Count > 0;
            if (!_layer.Visible) return;
            _pulse += f.Dt;
            // t runs 0 to 1 and back over PulsePeriodS. At _pulse 0 the opacity is 0.30, at 1 s it
            // is 0.75, and at 2 s it is 0.30 again.
            float t = (1f - Mathf.Cos(_pulse / PulsePeriodS * 2f * Mathf.PI)) / 2f;
            _layer.Opacity = PulseMin + (PulseMax - PulseMin) * t;
        }

        // Whether an origin of this type stands on (x, y) as things are:
        // bounds, footprint, resource bindings and collisions, judged by the
        // owner's own validator - the same one the commit uses.
        static bool Valid(RulesClient client, int type, int x, int y)
        {
            // A negative result means the origin is legal.
            return client.Validate(type, x, y, 0) < 0;
        }

        // The footprint cells an origin of this type would occupy, kept only
        // where that origin stands legally right now.
        static void Collect(RulesClient client, int type, string kind, List<int> into)
        {
            into.Clear();
            MapInfo info = World.Map;
            if (info == null) return;
            // Cells are indexed y * size + x on a square map; at size 128, cell (3, 2) is 259.
            int size = info.Size;
            if (kind == "coal")
            {
                // Each coal spot the type may stand on lights its 2x2 cells.
                IReadOnlyList<UnityEngine.Vector2Int> spots = MapFeatures.CoalSpots;
                for (int n = 0; n < spots.Count; n++)
                {
                    UnityEngine.Vector2Int o = spots[n];
                    // Legality is judged at the spot origin. Cells of its 2x2 block that fall off
                    // the map are skipped, not the whole spot.
                    if (!Valid(client, type, o.x, o.y)) continue;
                    for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int x = o.x + dx, y = o.y + dy;
                        if (x < 0 || y < 0 || x >= size || y >= size) continue;
                        into.Add(y * size + x);
                    }
                }
                return;
            }
            if (kind == "substrate")
            {
                // A collector sits one cell in from the site origin; any
                // other substrate structure stands on a branch tip.
                bool collector = TypeTables.IsSubstrateCollector(type);
                IReadOnlyList<SubstrateSiteInfo> sites = MapFeatures.SubstrateSites;
                for (int i = 0; i < sites.Count; i++)
                {
                    SubstrateSiteInfo s = sites[i];
                    if (collector)
                    {
                        AddFootprint(client, type, s.X + 1, s.Y + 1, size, into);
                    }
                    else
                    {
                        for (int n = 0; n < s.BranchTips.Count; n++)
                            AddFootprint(client, type, s.BranchTips[n].x, s.BranchTips[n].y, size, into);
                    }
                }
                return;
            }
            // Metal or crystal: every map node of the matching resource is a
            // possible origin.
            IReadOnlyList<MapNodeCell> nodes = MapFeatures.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                MapNodeCell c = nodes[i];
                // Off-map nodes and nodes of the other resource are skipped. Only the origin cell
                // is lit, not a footprint.
                if (c.Resource != kind || c.X < 0 || c.Y < 0 || c.X >= size || c.Y >= size) continue;
                if (Valid(client, type, c.X, c.Y)) into.Add(c.Y * size + c.X);
            }
        }

        static void AddFootprint(RulesClient client, int type, int x, int y, int size, List<int> into)
        {
            if (!Valid(client, type, x, y)) return;
            TypeTables.FootprintRect(type, x, y, 0, out int x0, out int x1, out int y0, out int y1);
            // The footprint bounds are inclusive on both ends. Overlapping footprints may add a
            // cell twice, which Write tolerates.
            for (int yy = y0; yy <= y1; yy++)
            for (int xx = x0; xx <= x1; xx++)
            {
                if (xx < 0 || yy < 0 || xx >= size || yy >= size) continue;
                into.Add(yy * size + xx);
            }
        }

        void Write(string kind, List<int> cells)
        {
            Color32[] texels = _layer.Cells;
            if (texels == null) return;
            // Only what changes is touched (clear-at-rest).
            for (int i = 0; i < _lit.Count; i++) texels[_lit[i]] = default;
            _lit.Clear();
            if (kind != null)
            {
                // Anything but coal or crystal, substrate included, takes the last colour.
                Color32 c = kind == "coal" ? new Color32(255, 96, 32, 255)
                          : kind == "crystal" ? new Color32(70, 220, 255, 255)
                          : new Color32(255, 150, 50, 255); // metal
                for (int i = 0; i < cells.Count; i++)
                {
                    texels[cells[i]] = c;
                    _lit.Add(cells[i]);
                }
            }
            // A single upload covers both the clear and the repaint.
            _layer.Apply();
        }

        public int Submit(Camera camera) => _layer.Submit();

        public void Shutdown()
        {
            _layer?.Release();
            _lit.Clear();
        }
    }
}
