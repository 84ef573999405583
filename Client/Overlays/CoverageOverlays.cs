using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Game;
using Perimeter.Sim;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// One coverage disc in raster cell coordinates.
    /// </summary>
    public struct CoverageDisc
    {
        /// <summary>
        /// X and Y are cell coordinates, with cell (i, j) sampled at the integer point (i, j).
        /// </summary>
        public float X, Y, Radius;
    }

    /// <summary>
    /// Rasterizes a union of coverage discs into a square cell grid and
    /// paints it with a stronger alpha along the union's edge.
    /// </summary>
    public static class CoverageRaster
    {
        public const byte FillAlpha = 41; // 0.16 per pixel
        public const byte EdgeAlpha = 77; // 0.30 per pixel

        /// Rasterize the union of discs (edge-inclusive): true for every
        /// cell whose centre falls inside any disc.
        public static void Fill(IReadOnlyList<CoverageDisc> discs, int size, bool[] covered)
        {
            // Cleared first so cells from a previous union never survive; covered must hold at
            // least size × size entries.
            System.Array.Clear(covered, 0, covered.Length);
            for (int k = 0; k < discs.Count; k++)
            {
                var d = discs[k];
                float r2 = d.Radius * d.Radius;
                // Bounding box clamped to the grid; a disc wholly outside leaves an empty range
                // and writes nothing.
                int x0 = Mathf.Max(0, Mathf.FloorToInt(d.X - d.Radius));
                int x1 = Mathf.Min(size - 1, Mathf.CeilToInt(d.X + d.Radius));
                int y0 = Mathf.Max(0, Mathf.FloorToInt(d.Y - d.Radius));
                int y1 = Mathf.Min(size - 1, Mathf.CeilToInt(d.Y + d.Radius));
                for (int y = y0; y <= y1; y++)
                {
                    float dy = y - d.Y;
                    for (int x = x0; x <= x1; x++)
                    {
                        float dx = x - d.X;
                        // A zero radius covers only a cell whose point equals the centre exactly.
                        if (dx * dx + dy * dy <= r2) covered[y * size + x] = true;
                    }
                }
            }
        }

        /// An edge pixel has at least one empty 4-neighbour; out-of-range
        /// is empty.
        public static bool IsEdge(bool[] covered, int size, int x, int y)
        {
            // Out-of-range neighbours count as empty, so coverage reaching the grid border takes
            // the edge alpha there.
            return !At(covered, size, x - 1, y) || !At(covered, size, x + 1, y)
                || !At(covered, size, x, y - 1) || !At(covered, size, x, y + 1);
        }

        static bool At(bool[] covered, int size, int x, int y)
        {
            return x >= 0 && y >= 0 && x < size && y < size && covered[y * size + x];
        }

        /// Two-tone alphas onto the cell array: 0.30 at the union's
        /// silhouette, 0.16 across the interior, 0.0 outside.
        public static void Paint(bool[] covered, int size, Color32[] cells, byte r, byte g, byte b)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int i = y * size + x;
                    // Uncovered cells become fully transparent, overwriting the previous paint;
                    // cells must hold size × size entries.
                    cells[i] = covered[i]
                        ? new Color32(r, g, b, IsEdge(covered, size, x, y) ? EdgeAlpha : FillAlpha)
                        : new Color32();
                }
        }
    }

    /// <summary>
    /// The build and power coverage overlays: the union of eligible
    /// structures' coverage discs, painted into two ground overlay
    /// layers. Build coverage shows in Build mode or while a supply
    /// structure is selected; power coverage shows when toggled on,
    /// while a power building is selected, or in Build mode. The set of
    /// contributing structures is re-checked at most every 250 ms and
    /// the raster is rebuilt only when that set changes.
    /// </summary>
    public sealed class CoverageOverlays : IOverlay
    {
        const double CheckIntervalMs = 250.0; // ~4 Hz union change detection

        readonly Union _build = new Union(), _power = new Union();
        /// <summary>
        /// Negative infinity makes the first Frame pass the interval test.
        /// </summary>
        double _lastCheck = double.NegativeInfinity;

        public void Init()
        {
            _build.Layer = new GroundOverlayLayer("BuildCoverage", 0.06f, OverlayQueue.Ground);
            _power.Layer = new GroundOverlayLayer("PowerCoverage", 0.08f, 3002);
            _build.Built = _power.Built = false;
            _lastCheck = double.NegativeInfinity;
        }

        /// Operational structures of the types whose construction-pay
        /// region the build overlay shows.
        public static bool IsSupplySource(int type, int state)
        {
            return (type == (int)StructureType.Depot || type == (int)StructureType.MediumDepot || type == (int)StructureType.HQ)
                && OverlayGeometry.IsOperational(state);
        }

        /// Operational structures whose power coverage radius is nonzero.
        public static bool IsCoverageSource(int type, int state)
        {
            return TypeTables.StructurePowerCoverage(type) > 0.0 && OverlayGeometry.IsOperational(state);
        }

        /// Built structures of the power types whose selection shows the
        /// power overlay.
        public static bool IsSelectablePowerBuilding(int type, int state)
        {
            // Uses !IsUnbuilt rather than IsOperational, so selecting a built but non-operational
            // power building still shows the overlay, while only operational structures contribute
            // coverage.
            return !OverlayGeometry.IsUnbuilt(state)
                && (type == (int)StructureType.Pylon || type == (int)StructureType.LongRangePylon || type == (int)StructureType.SolarGeneratorT1 || type == (int)StructureType.SolarGeneratorT2);
        }

        public void Frame(in OverlayFrame f)
        {
            GameUiState ui = f.State;
            bool buildMode = false, powerVisible = false;
            // With no UI state both layers stay hidden.
            if (ui != null)
            {
                bool building = ui.Mode.Kind == ModeKind.Build;
                bool suppliedSource = false, selectedPower = false;
                SelectedEntity primary = default;
                if (ui.Selection.TryPrimary(out primary) && World.Entities.TryGetIndex(primary.Id, out int i))
                {
                    ref var e = ref World.Entities[i];
                    suppliedSource = e.Kind == EntityKind.Structure && IsSupplySource(e.Type, e.State);
                    selectedPower = e.Kind == EntityKind.Structure && IsSelectablePowerBuilding(e.Type, e.State);
                }
                buildMode = building || suppliedSource;
                powerVisible = ui.PowerOverlayVisible || selectedPower || building;
            }
            // Visibility is set every frame before the throttle, so toggling shows at once; a
            // layer shown again keeps its previous raster until the next check, within about 250
            // ms.
            _build.Layer.Visible = buildMode;
            _power.Layer.Visible = powerVisible;
            // Skip when nothing is visible, or when inside the interval and every visible union is
            // already built; a visible union not yet built refreshes at once.
            if ((!buildMode && !powerVisible) ||
                (f.NowMs - _lastCheck < CheckIntervalMs && (!buildMode || _build.Built) && (!powerVisible || _power.Built)))
                return;
            _lastCheck = f.NowMs;
            if (buildMode) Refresh(_build, true);
            if (powerVisible) Refresh(_power, false);
        }

        static void Refresh(Union u, bool supply)
        {
            u.Scratch.Clear();
            var table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                ref var e = ref table[i];
                if (e.Kind != EntityKind.Structure || !(supply ? IsSupplySource(e.Type, e.State) : IsCoverageSource(e.Type, e.State)))
                    continue;
                var anchor = OverlayGeometry.Anchor(in e);
                // A move, type change or different entity changes the key; Id 3, type 6, anchor
                // (12, 40) gives 12891234316. Radius comes from the type alone, so the key needs
                // no radius field. Sorting makes the comparison independent of table order.
                u.Scratch.Add(((long)e.Id << 32) ^ ((long)e.Type << 20) ^ ((long)anchor.y << 10) ^ anchor.x);
            }
            u.Scratch.Sort();
            if (u.Built && Same(u.Scratch, u.Keys)) return;
            // Keys are replaced before the cells check; if cells is null, Built stays false, so
            // the next check rebuilds even though Keys already match.
            u.Keys.Clear();
            u.Keys.AddRange(u.Scratch);
            u.Discs.Clear();
            for (int i = 0; i < table.Count; i++)
            {
                ref var e = ref table[i];
                if (e.Kind != EntityKind.Structure || !(supply ? IsSupplySource(e.Type, e.State) : IsCoverageSource(e.Type, e.State)))
                    continue;
                var wc = OverlayGeometry.StructureCentreWorld(in e);
                float radius = supply
                    ? (float)TypeTables.DepotConstructionPayRadius(e.Type)
                    : (float)TypeTables.StructurePowerCoverage(e.Type);
                // World X/Z are used as cell coordinates, shifted by half a cell so a centre at
                // 10.5 samples at cell 10.
                u.Discs.Add(new CoverageDisc { X = wc.x - 0.5f, Y = wc.z - 0.5f, Radius = radius });
            }
            int size = u.Layer.Size;
            var cells = u.Layer.Cells;
            if (cells == null) return;
            // Reallocated only when the layer size changes.
            if (u.Covered == null || u.Covered.Length != size * size) u.Covered = new bool[size * size];
            CoverageRaster.Fill(u.Discs, size, u.Covered);
            // Build coverage in green, power coverage in blue.
            if (supply) CoverageRaster.Paint(u.Covered, size, cells, 70, 160, 90);
            else CoverageRaster.Paint(u.Covered, size, cells, 80, 160, 235);
            u.Layer.Apply();
            // Set only after Apply, so a union counts as built only once its cells are uploaded.
            u.Built = true;
        }

        static bool Same(List<long> a, List<long> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public int Submit(Camera camera)
        {
            return _build.Layer.Submit() + _power.Layer.Submit();
        }

        public void Shutdown()
        {
            // Null-conditional so Shutdown works before Init; Init creates fresh layers.
            _build.Layer?.Release();
            _power.Layer?.Release();
            _build.Built = _power.Built = false;
        }

        sealed class Union
        {
            public GroundOverlayLayer Layer;
            public readonly List<CoverageDisc> Discs = new List<CoverageDisc>(64);
            public bool[] Covered;
            public readonly List<long> Keys = new List<long>(64), Scratch = new List<long>(64);
            public bool Built;
        }

        void IOverlay.Frame(in OverlayFrame f)
        {
            Frame(in f);
        }
    }
}
