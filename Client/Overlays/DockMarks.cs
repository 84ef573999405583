using System;
using Perimeter.Client.Game;
using Perimeter.Sim;
using UnityEngine;
namespace Perimeter.Client.Overlays
{
    /// <summary>A selected depot's output ports, marked on the ground: a faint body, a white border and a white arrow along the port. A depot with several outputs tints each mark with its output's belt colour; a single output wears <see cref="SingleColor"/>. Anchor, cells and axes per <see cref="PortArrows"/>.</summary>
    public sealed class DockMarks : IOverlay
    {
        /// <summary>Metres above the ground.</summary>
        public const float Lift = 0.08f;

        /// <summary>Global alpha of the marks.</summary>
        public const float Opacity = 0.95f;

        /// <summary>The colour of a mark when the depot has a single output.</summary>
        public const int SingleColor = 0xF29A38; // #F29A38

        /// <summary>Fill opacity of the mark's body.</summary>
        const float FillAlpha = 0.3f;

        /// <summary>
        /// Shared by every instance and built on the first read of Mark; Shutdown releases the pool
        /// only, not this mesh.
        /// </summary>
        MarkPool _pool;
        static Mesh _mesh;

        int _count;

        /// <summary>Marks emitted last Frame (diagnostics).</summary>
        public int Count { get { return _count; } private set { _count = value; } }

        /// <summary>The mark: a faint square body, four white border quads around it and a white arrow in its middle.</summary>
        public static Mesh Mark
        {
            get
            {
                // Later reads return the cached mesh, so the geometry below is built once per
                // process.
                if (_mesh != null) return _mesh;
                var b = new MeshBuilder();
                // The body uses the same white as the border but at FillAlpha, so it reads fainter
                // than the border and arrow.
                var darkFill = new Color(1f, 1f, 1f, FillAlpha);
                // Body.
                b.Fan(darkFill, new Vector3(-0.38f, 0f, -0.38f), new Vector3(0.38f, 0f, -0.38f), new Vector3(0.38f, 0f, 0.38f), new Vector3(-0.38f, 0f, 0.38f));
                // Border quads.
                b.Fan(Color.white, new Vector3(-0.46f, 0f, -0.46f), new Vector3(0.46f, 0f, -0.46f), new Vector3(0.46f, 0f, -0.38f), new Vector3(-0.46f, 0f, -0.38f));
                b.Fan(Color.white, new Vector3(-0.46f, 0f, 0.38f), new Vector3(0.46f, 0f, 0.38f), new Vector3(0.46f, 0f, 0.46f), new Vector3(-0.46f, 0f, 0.46f));
                // The side quads span only -0.38..0.38 in z, so they do not overlap the full-width
                // top and bottom quads at the corners.
                b.Fan(Color.white, new Vector3(-0.46f, 0f, -0.38f), new Vector3(-0.38f, 0f, -0.38f), new Vector3(-0.38f, 0f, 0.38f), new Vector3(-0.46f, 0f, 0.38f));
                b.Fan(Color.white, new Vector3(0.38f, 0f, -0.38f), new Vector3(0.46f, 0f, -0.38f), new Vector3(0.46f, 0f, 0.38f), new Vector3(0.38f, 0f, 0.38f));
                // Arrow.
                b.Fan(Color.white, new Vector3(-0.22f, 0f, -0.16f), new Vector3(0.22f, 0f, -0.16f), new Vector3(0f, 0f, 0.24f));
                // The arrow tip sits at +z, so the rotation from OverlayDraw.Facing decides where
                // it points.
                _mesh = b.Build("OverlayDockMark");
                return _mesh;
            }
        }

        /// <summary>Output-port count of any structure (0 for none).</summary>
        public static int OutputCount(int type)
        {
            if (!TypeTables.HasIoPorts(type)) return 0;
            // The count comes from the ports at rotation step 0.
            var ports = TypeTables.StructureIoPorts(type, 0);
            int n = 0;
            for (int i = 0; i < ports.Length; i++) if (!ports[i].Input) n++;
            return n;
        }

        /// <summary>Output-port count for a depot type, else 0.</summary>
        public static int DockCount(int type)
        {
            if (!TypeTables.IsDepotType(type)) return 0;
            return OutputCount(type);
        }

        /// <summary>An output's mark colour: the belt colour of its index when the structure has several outputs, else <see cref="SingleColor"/>.</summary>
        public static Color PortColor(bool input, int outputs, int outputIndex)
        {
            // Inputs and structures with 0 or 1 outputs all get SingleColor; only with 2 or more
            // outputs does the index pick a belt colour.
            return OverlayDraw.Hex(input || outputs <= 1 ? SingleColor : RouteLines.DockColor(outputIndex), Opacity);
        }

        public void Init()
        {
            _pool = new MarkPool("DockMarks", Mark, OverlayDraw.Mark("DockMarks", 3003, true, false, false));
        }

        public void Frame(in OverlayFrame f)
        {
            // Reset first so Count reads 0 after any early return below.
            _count = 0;
            SelectedEntity focus = default;
            // Only the primary selection gets marks.
            if (f.State == null || !f.State.Selection.TryPrimary(out focus)) return;
            int ix;
            if (!World.Entities.TryGetIndex(focus.Id, out ix)) return;
            ref var r = ref World.Entities[ix];
            // Non-structures, non-depots and depots without outputs all give 0 and draw nothing.
            int docks = r.Kind == EntityKind.Structure ? DockCount(r.Type) : 0;
            if (docks == 0) return;
            var anchor = OverlayGeometry.Anchor(in r);
            // The ports are taken at the entity's normalized rotation so their cells line up with
            // the placed footprint.
            var io = TypeTables.StructureIoPorts(r.Type, TypeTables.NormalizeRotSteps(r.Rot));
            // Counts outputs only, so the colour index follows output order and skips inputs.
            int outIdx = 0;
            for (int i = 0; i < io.Length; i++)
            {
                if (io[i].Input) continue;
                PortArrows.ArrowOf(in io[i], anchor.x, anchor.y, out int ox, out int oz, out int dir);
                // The +0.5 centres the mark on the port cell; the height is sampled at that cell,
                // then raised by Lift.
                var at = OverlayDraw.W(ox + 0.5f, World.HeightAt(ox, oz) + Lift, oz + 0.5f);
                _pool.Add(Matrix4x4.TRS(at, OverlayDraw.Facing(dir), Vector3.one), PortColor(false, docks, outIdx));
                outIdx++;
                _count++;
            }
        }

        public int Submit(Camera camera) { return _pool.Submit(camera); }

        public void Shutdown()
        {
            if (_pool != null) _pool.Release();
        }
    }
}
