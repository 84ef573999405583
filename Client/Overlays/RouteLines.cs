/*
 * Draws the routes belonging to the primary selected entity: an arc for each present drone slot
 * (only when the entity is a supply drone pad), dashed lines for its harvester routes, and an item
 * icon at each arc's target end. The geometry is rebuilt only when the selection version, the
 * primary id or the reference of either packed string changes. BuildDrones fills parallel lists of
 * arc points, segment fractions, arcs and icons; after that, WriteDrones rewrites the line mesh
 * every frame to move the pulse, and Frame re-adds the icons every frame so they face the camera.
 * The harvester mesh is written only during a rebuild.
 */
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Routes of the selected producer's drones and of its harvesters.
    ///
    /// Every drone flight is an arc above the terrain between two depots, tinted by
    /// its slot, with a pulse of brightness travelling along it and an item icon
    /// facing the camera at the target end. Harvester routes are dashed lines from
    /// home to the route point to the refinery.
    /// </summary>
    public sealed class RouteLines : IOverlay
    {
        /// <summary>
        /// Segments per arc, so each arc stores 17 points.
        /// </summary>
        private const int ArcSteps = 16;
        // Bow of the arc: ARC_BOW times the flight's length, at least CruiseAlt.
        private const float ArcBow = 0.22f;

        // Minimum height of the arc above the terrain under it.
        private const float ArcClearance = 0.4f;
        /// <summary>
        /// Lowest allowed bow. A flight 5 long gives 5 * 0.22 = 1.1, so the bow becomes 1.9; a
        /// flight 20 long gives 4.4.
        /// </summary>
        private const float CruiseAlt = 1.9f;
        private const float LineOpacity = 0.85f;
        /// <summary>
        /// Seconds for the pulse phase to go once from 0 to 1.
        /// </summary>
        private const float PulseLapS = 2.6f;
        /// <summary>
        /// Route fraction on either side of the phase over which the pulse fades to zero.
        /// </summary>
        private const float PulseWidth = 0.18f;
        /// <summary>
        /// PulseBase plus PulseGain is 1, so at the pulse peak the slot colour is shown at full
        /// strength.
        /// </summary>
        private const float PulseBase = 0.42f;
        private const float PulseGain = 0.58f;
        private const float IconSize = 0.55f;
        private const float IconLift = 0.5f;
        private const float HarvesterLift = 0.2f;
        /// <summary>
        /// Dash and gap repeat every 0.7 world units.
        /// </summary>
        private const float DashSize = 0.45f;
        private const float GapSize = 0.25f;

        /// <summary>
        /// RGB colour per drone slot, chosen through DockColor.
        /// </summary>
        private static readonly int[] DockColors =
        {
            0xF38BAA, 0x80C71F, 0x3AB3DA, 0xC74EBD,
        };

        private static readonly int[] HarvesterColors =
        {
            0x5CE1DA, 0xF3BF62, 0xADC5FF,
        };

        private MeshBatch _drone;
        private MeshBatch _harvester;

        /// <summary>
        /// Reused on every parse instead of being allocated again.
        /// </summary>
        private readonly Perimeter.Client.Packed.DroneSlotView[] _slots =
            Perimeter.Client.Packed.PackedDrones.NewSlots();

        /// <summary>
        /// Points of all arcs, one after another; each arc owns 17 entries starting at its First.
        /// </summary>
        private readonly List<Vector3> _points = new List<Vector3>(128);
        /// <summary>
        /// One route fraction per segment, in the same order WriteDrones walks the segments (16 per
        /// arc).
        /// </summary>
        private readonly List<float> _segmentT = new List<float>(128);
        private readonly List<Arc> _arcs = new List<Arc>(4);

        // One icon at every arc's target end, showing the produced item.
        private MarkPool _iconPool;
        private readonly List<Matrix4x4> _icons = new List<Matrix4x4>(4);
        private readonly List<Vector4> _iconRects = new List<Vector4>(4);

        /// <summary>
        /// Compared by reference to decide whether to rebuild.
        /// </summary>
        private string _drones;

        private string _harvesterPacked;
        private readonly HarvestersView _harvesters = new HarvestersView();

        /// <summary>
        /// Init resets this to -1, and Frame uses -2 when there is no state, so a missing state
        /// still differs from the reset value.
        /// </summary>
        private int _selectionVersion = -1;
        private int _primary = -1;

        /// <summary>
        /// Pulse phase, kept in the range 0 to 1.
        /// </summary>
        private float _elapsed;

        /// <summary>DockColors[slot % 4], wrapping negative slots as well.</summary>
        public static int DockColor(int slot)
        {
            // The added length makes the result non-negative for negative slots. Slot -1: -1 % 4 =
            // -1, plus 4 = 3, 3 % 4 = 3. Slot 5 gives 1.
            return DockColors[((slot % DockColors.Length) + DockColors.Length) % DockColors.Length];
        }

        /// <summary>Brightness at route fraction `t` for a pulse at `phase`: PulseBase plus
        /// a squared ridge that reaches PulseGain at the phase and fades out within
        /// PulseWidth, wrapping around at 1.</summary>
        public static float PulseBrightness(float t, float phase)
        {
            float gap = Mathf.Abs(t - phase);
            // Measures the distance around the loop, so t = 0.95 and phase = 0.05 are 0.1 apart
            // rather than 0.9.
            float around = Mathf.Min(gap, 1f - gap);
            // Continuing that example: 1 - 0.1 / 0.18 = 0.444; squared that is 0.198, times 0.58
            // is 0.115, and plus 0.42 the brightness is 0.535.
            float ridge = Mathf.Max(0f, 1f - around / PulseWidth);
            return PulseBase + PulseGain * ridge * ridge;
        }

        public void Init()
        {
            _drone = new MeshBatch("DroneRoutes",
                OverlayDraw.Vertex("DroneRoutes", OverlayQueue.Lines, false, CullMode.Off, vertexColor: true), MeshTopology.Lines);

            _harvester = new MeshBatch("HarvesterRoutes",
                OverlayDraw.Vertex("HarvesterRoutes", OverlayQueue.Lines, true, CullMode.Off, vertexColor: true), MeshTopology.Lines);
            _iconPool = new MarkPool("DroneRouteIcons", OverlayMeshes.Quad,
                OverlayDraw.Mark("DroneRouteIcons", 3010, false, false, true));
            // Forces the next Frame to rebuild.
            _selectionVersion = -1;
        }

        public void Frame(in OverlayFrame f)
        {
            int primary = -1;
            string drones = null;
            string harvesterPacked = null;
            if (f.State != null && f.State.Selection.TryPrimary(out SelectedEntity sel) &&
                World.Entities.TryGetIndex(sel.Id, out int index))
            {
                ref EntityRecord e = ref World.Entities[index];
                primary = e.Id;
                if (e.Raw != null)
                {
                    // Drone routes are read only from a supply drone pad, but harvester routes are
                    // read from any selected entity that has raw data.
                    drones = e.Type == (int)StructureType.SupplyDronePad ? e.Raw.drones : null;
                    harvesterPacked = e.Raw.harvesters;
                }
            }

            int version = f.State != null ? f.State.Selection.Version : -2;
            // A new string object triggers a rebuild even when its content is unchanged; the same
            // object is treated as unchanged.
            if (version != _selectionVersion || primary != _primary ||
                !ReferenceEquals(drones, _drones) ||
                !ReferenceEquals(harvesterPacked, _harvesterPacked))
            {
                _selectionVersion = version;
                _primary = primary;
                _drones = drones;
                _harvesterPacked = harvesterPacked;
                BuildDrones(drones);
                BuildHarvesters(harvesterPacked);
            }

            // The pulse travels down the line — PulseLapS seconds per lap.
            _elapsed = (_elapsed + f.Dt / PulseLapS) % 1f;
            // Runs every frame because segment colours depend on the advancing pulse phase.
            WriteDrones();

            for (int i = 0; i < _icons.Count; i++)
            {
                // BuildDrones stores only a translation, so column 3 is the icon position; the
                // rotation is rebuilt from the camera so the icon faces it.
                Vector3 position = _icons[i].GetColumn(3);
                Matrix4x4 mark = Matrix4x4.TRS(position, f.CameraRotation, new Vector3(IconSize, IconSize, 1f));
                _iconPool.Add(in mark, Color.white, _iconRects[i]);
            }
        }

        /// <summary>The centre of a depot structure, with its visual height as y.</summary>
        private static bool StopPoint(int id, out Vector3 point)
        {
            point = default;
            if (id <= 0 || !World.Entities.TryGetIndex(id, out int i))
            {
                return false;
            }

            ref EntityRecord e = ref World.Entities[i];
            // Only depot structures count as drone stops.
            if (e.Kind != EntityKind.Structure || !TypeTables.IsDepotType(e.Type))
            {
                return false;
            }

            Vector3 pad = OverlayGeometry.StructureCentreWorld(in e);
            // Here y is the structure's visual height, not a world height; BuildDrones adds the
            // terrain surface to it.
            point = new Vector3(pad.x, OverlayGeometry.VisualHeight(e.Type), pad.z);
            return true;
        }

        private void BuildDrones(string packed)
        {
            // All five lists are cleared together so their indices stay aligned.
            _points.Clear();
            _segmentT.Clear();
            _arcs.Clear();
            _icons.Clear();
            _iconRects.Clear();
            if (string.IsNullOrEmpty(packed))
            {
                return;
            }

            PackedDrones.ParseSlots(packed, _slots);
            for (int s = 0; s < _slots.Length; s++)
            {
                DroneSlotView sl = _slots[s];
                // A slot missing either depot is skipped. The colour still comes from the slot
                // index s, so a slot keeps its colour when earlier slots are skipped.
                if (!sl.Present || !StopPoint((int)sl.SourceId, out Vector3 from) ||
                    !StopPoint((int)sl.TargetId, out Vector3 to))
                {
                    continue;
                }

                // Both ends sit 0.08 above the top of their depot.
                float fromY = OverlayDraw.Surface(from.x, from.z) + from.y + 0.08f;
                float toSurface = OverlayDraw.Surface(to.x, to.z);
                float toY = toSurface + to.y + 0.08f;
                float distance = Mathf.Sqrt((to.x - from.x) * (to.x - from.x) +
                    (to.z - from.z) * (to.z - from.z));
                float apex = Mathf.Max(CruiseAlt, distance * ArcBow);

                // 16-step arc, kept clear of the terrain directly under it.
                int first = _points.Count;
                for (int i = 0; i <= ArcSteps; i++)
                {
                    float u = i / (float)ArcSteps;
                    float px = Mathf.LerpUnclamped(from.x, to.x, u);
                    float pz = Mathf.LerpUnclamped(from.z, to.z, u);
                    // 4u(1-u) is 0 at the ends and 1 at u = 0.5. With equal end heights of 2 and
                    // an apex of 1.9, the midpoint is at 3.9 and u = 0.25 is at 2 + 1.9 * 0.75 =
                    // 3.425.
                    float y = Mathf.LerpUnclamped(fromY, toY, u) + apex * 4f * u * (1f - u);
                    // Any point that would fall below the terrain plus ArcClearance is raised to
                    // that height.
                    _points.Add(OverlayDraw.W(px, Mathf.Max(y, OverlayDraw.Surface(px, pz) + ArcClearance), pz));
                }

                // Route fraction at the midpoint of every segment, for the pulse.
                float total = 0f;
                for (int i = first; i < _points.Count - 1; i++)
                {
                    total += Vector3.Distance(_points[i], _points[i + 1]);
                }

                float cut = 0f;
                for (int i = first; i < _points.Count - 1; i++)
                {
                    float segment = Vector3.Distance(_points[i], _points[i + 1]);
                    // Each segment's midpoint as a fraction of the arc length. For a zero-length
                    // arc every fraction is 0.
                    _segmentT.Add(total > 0f ? (cut + segment / 2f) / total : 0f);
                    cut += segment;
                }

                // Count holds segments, not points.
                _arcs.Add(new Arc { First = first, Count = ArcSteps, Color = OverlayDraw.Hex(DockColor(s)) });

                int itemId = (int)sl.Item;
                // An icon is added only for an item id above zero that has a sprite, so _icons can
                // be shorter than _arcs.
                Sprite item = itemId > 0 ? Icons.Item(itemId) : null;
                if (item != null)
                {
                    _icons.Add(Matrix4x4.Translate(OverlayDraw.W(to.x, toSurface + to.y + IconLift, to.z)));
                    _iconRects.Add(Icons.UvScaleOffset(item));
                }
            }
        }

        private void WriteDrones()
        {
            _drone.Begin();
            // A running segment index across all arcs that matches the order of _segmentT.
            int edge = 0;
            for (int a = 0; a < _arcs.Count; a++)
            {
                Arc arc = _arcs[a];
                for (int s = 0; s < arc.Count; s++)
                {
                    // Brightness scales only the RGB channels; the alpha stays at LineOpacity.
                    float bright = PulseBrightness(_segmentT[edge], _elapsed);
                    Color32 color = new Color(arc.Color.r * bright, arc.Color.g * bright,
                        arc.Color.b * bright, LineOpacity);
                    _drone.Line(_points[arc.First + s], _points[arc.First + s + 1], color);
                    edge++;
                }
            }

            _drone.End();
        }

        private void BuildHarvesters(string packed)
        {
            // A Begin and End with nothing in between leaves the harvester mesh empty when there
            // is nothing to show.
            _harvester.Begin();
            if (!string.IsNullOrEmpty(packed) && _harvesters.Read(packed))
            {
                // Per-slot routes take precedence; the single unit is drawn only when there are no
                // slots.
                if (_harvesters.HasSlots)
                {
                    for (int i = 0; i < _harvesters.Slots.Count; i++)
                    {
                        Harvester(_harvesters.Slots[i], i);
                    }
                }
                else if (_harvesters.HasUnit)
                {
                    Harvester(_harvesters.Unit, 0);
                }
            }

            _harvester.End();
        }

        private void Harvester(HarvesterView h, int index)
        {
            if (h == null || h.IsNull || !h.HasRoute)
            {
                return;
            }

            if (!Centre((int)h.Home, out Vector2 start) || !Centre((int)h.Route.Refinery, out Vector2 stop))
            {
                return;
            }

            Vector2 corner = new Vector2((float)h.Route.X + 1f, (float)h.Route.Y + 1f);
            // Colour cycles through three by slot index, at 0.8 alpha.
            Color color = OverlayDraw.Hex(HarvesterColors[index % HarvesterColors.Length], 0.8f);
            Dashed(start, corner, color);
            Dashed(corner, stop, color);
        }

        /// <summary>A structure's world centre, else its own point.</summary>
        private static bool Centre(int id, out Vector2 point)
        {
            point = default;
            if (id <= 0 || !World.Entities.TryGetIndex(id, out int i))
            {
                return false;
            }

            ref EntityRecord entity = ref World.Entities[i];
            // Structures use their footprint centre; any other entity uses its raw X and Y.
            if (entity.Kind == EntityKind.Structure)
            {
                Vector3 c = OverlayGeometry.StructureCentreWorld(in entity);
                point = new Vector2(c.x, c.z);
            }
            else
            {
                point = new Vector2(entity.X, entity.Y);
            }

            return true;
        }

        /// <summary>Dash-gap line from `a` to `b`, lifted HarvesterLift above the
        /// terrain at both ends.</summary>
        private void Dashed(Vector2 a, Vector2 b, Color color)
        {
            float ay = OverlayDraw.Surface(a.x, a.y) + HarvesterLift;
            float by = OverlayDraw.Surface(b.x, b.y) + HarvesterLift;
            float total = Vector2.Distance(a, b);
            if (total <= 0f)
            {
                return;
            }

            // Total 1.0: the first dash covers 0 to 0.45, the next starts at 0.7 and is cut to end
            // at 1.0. Heights are interpolated linearly between the two ends, so dashes do not
            // follow the terrain in between.
            for (float from = 0f; from < total; from += DashSize + GapSize)
            {
                float sFrom = from / total;
                float sTo = Mathf.Min(total, from + DashSize) / total;

                Vector2 p = Vector2.Lerp(a, b, sFrom);
                Vector2 q = Vector2.Lerp(a, b, sTo);
                _harvester.Line(OverlayDraw.W(p.x, Mathf.Lerp(ay, by, sFrom), p.y),
                    OverlayDraw.W(q.x, Mathf.Lerp(ay, by, sTo), q.y), color);
            }
        }

        public int Submit(Camera camera)
        {
            return _drone.Submit() + _harvester.Submit() + _iconPool.Submit(camera);
        }

        public void Shutdown()
        {
            _drone?.Release();
            _harvester?.Release();
            _iconPool?.Release();
        }

        private struct Arc
        {
            public int First;
            public int Count;
            public Color Color;
        }
    }
}
