using Perimeter.Client.Game;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using static Perimeter.Client.Overlays.OverlayDraw;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Order lines and rally-flag terminal. A selected unit draws its decoded world
    /// queue from its own tile, so the line is the order rather than one drawn from
    /// the renderer's old origin; each line is draped over the terrain. Two batched
    /// line sets, three instanced ring pools and two instanced meshes for rally
    /// poles and pennants.
    /// </summary>
    public sealed class ActionLines : IOverlay
    {
        private const float ActiveOpacity = 0.55f, QueuedOpacity = 0.35f;
        /// <summary>
        /// Lifts only the start of the first line, at the unit itself.
        /// </summary>
        private const float UnitOriginLift = 0.30f;
        // Each 1 m of a ground run is draped as its own line piece so it follows
        // the relief. Capped because a long queue across the map would otherwise
        // cost one line per metre of its length; past the cap the run is split
        // evenly into longer pieces.
        private const float DrapeStep = 1f;
        private const int DrapeMaxPieces = 8;
        private const float FloatY = 0.04f;
        private const float RingBand = 0.06f;
        private const float TargetRingOpacity = 0.45f;
        /// <summary>
        /// The cap counts only units whose orders parse. Rally flags have their own cap, but the
        /// loop stops once 64 units are drawn.
        /// </summary>
        private const int MaxUnits = 64;
        private const int MaxRallyFlags = 16;
        private const float FlagOpacity = 0.6f;

        private MeshBatch _active, _queued;
        private readonly System.Collections.Generic.List<ParsedOrder>
            _orders = new System.Collections.Generic.List<ParsedOrder>(16);
        private MarkPool _pointRings, _finalRings, _targetRings, _poles, _pennants;

        public static Color Tint(int kind)
        {
            switch ((CommanderOrderKind)kind)
            {
                case CommanderOrderKind.Attack:
                case CommanderOrderKind.AttackMove:
                    return new Color(1f, 0.45f, 0.45f);
                case CommanderOrderKind.Build:
                    return new Color(0.6f, 1f, 1f);
                case CommanderOrderKind.Repair:
                    return new Color(0.75f, 1f, 0.75f);
                case CommanderOrderKind.Reclaim:
                    return new Color(1f, 0.75f, 1f);
                default:
                    return Color.white;
            }
        }

        public static bool IsEntityOrder(int kind)
            => kind == (int)CommanderOrderKind.Attack || kind == (int)CommanderOrderKind.Build
               || kind == (int)CommanderOrderKind.Repair || kind == (int)CommanderOrderKind.Reclaim;

        public void Init()
        {
            _active = new MeshBatch("ActionLinesActive",
                Vertex("ActionLinesActive", OverlayQueue.Lines, false, CullMode.Off, true, 0f, false, false),
                MeshTopology.Lines);
            _queued = new MeshBatch("ActionLinesQueued",
                Vertex("ActionLinesQueued", OverlayQueue.Lines, false, CullMode.Off, true, 0f, false, false),
                MeshTopology.Lines);
            // Each ring is a 0.06 band around its radius: point 0.19–0.25, final 0.27–0.33, target
            // 0.57–0.63.
            _pointRings = new MarkPool("OrderPointRings",
                OverlayMeshes.FlatRing("OverlayOrderPoint", 0.22f - RingBand * 0.5f, 0.22f + RingBand * 0.5f, 32, 0f),
                Mark("OrderPointRings", OverlayQueue.Lines, false, false, false));
            _finalRings = new MarkPool("OrderFinalRings",
                OverlayMeshes.FlatRing("OverlayOrderFinal", 0.3f - RingBand * 0.5f, 0.3f + RingBand * 0.5f, 32, 0f),
                Mark("OrderFinalRings", OverlayQueue.Lines, false, false, false));
            _targetRings = new MarkPool("OrderTargetRings",
                OverlayMeshes.FlatRing("OverlayOrderTarget", 0.6f - RingBand * 0.5f, 0.6f + RingBand * 0.5f, 32, 0f),
                Mark("OrderTargetRings", OverlayQueue.Lines, false, false, false));
            _poles = new MarkPool("RallyPoles", OverlayMeshes.Pole,
                Mark("RallyPoles", OverlayQueue.Flags, false, false, false));
            _pennants = new MarkPool("RallyPennants", OverlayMeshes.Pennant,
                Mark("RallyPennants", OverlayQueue.Flags, false, false, false));
        }

        void IOverlay.Frame(in OverlayFrame f) => Frame(in f);

        public void Frame(in OverlayFrame f)
        {
            // Both batches begin and end every frame, so deselecting leaves them empty.
            _active.Begin(); _queued.Begin();
            GameUiState state = f.State;
            if (state != null && state.Selection.Kind == SelectionKind.Entities)
            {
                EntityTable ents = World.Entities;
                int unitsDrawn = 0, flagsDrawn = 0;
                for (int i = 0; i < state.Selection.Entities.Count && unitsDrawn < MaxUnits; i++)
                {
                    if (!ents.TryGetIndex(state.Selection.Entities[i].Id, out int idx)) continue;
                    ref EntityRecord rec = ref ents[idx];
                    // An empty local player id matches nothing, so nothing is drawn until the id
                    // is known.
                    if (rec.Owner != f.LocalPlayer || string.IsNullOrEmpty(f.LocalPlayer)) continue;

                    if (rec.Kind == EntityKind.Structure)
                    {
                        if (flagsDrawn < MaxRallyFlags && Rally(ref rec)) flagsDrawn++;
                        continue;
                    }
                    if (rec.Kind != EntityKind.Unit || rec.Raw == null
                        || string.IsNullOrEmpty(rec.Raw.orders)) continue;
                    // Parse refills the shared _orders list, which Orders reads next.
                    if (PackedOrders.Parse(rec.Raw.orders, _orders) == 0) continue;
                    unitsDrawn++;
                    Orders(rec.X, rec.Y);
                }
            }
            _active.End(); _queued.End();
        }

        // A selected factory shows its rally flag from the structure's centre, as you
        // would read it: a pole with a small pennant at the set position. Scope: own
        // units and structures only, so enemy rally points never leak.
        private bool Rally(ref EntityRecord rec)
        {
            if (!TypeTables.IsFactoryType(rec.Type) || OverlayGeometry.IsUnbuilt(rec.State)
                || rec.Raw == null) return false;
            float rx = (float)rec.Raw.rallyX, ry = (float)rec.Raw.rallyY;
            // Negative rally coordinates mean no rally point is set.
            if (rx < 0f || ry < 0f) return false;
            Vector3 c = OverlayGeometry.StructureCentreWorld(in rec);
            // Rally coordinates are tiles; adding 0.5 puts the flag at the tile centre.
            float px = rx + 0.5f, pz = ry + 0.5f;
            Run(_queued, c.x, c.z, 0f, px, pz,
                new Color(1f, 1f, 1f, QueuedOpacity));
            Matrix4x4 m = Matrix4x4.Translate(W(px, Surface(px, pz), pz));
            _poles.Add(in m, new Color(1f, 1f, 1f, FlagOpacity));
            _pennants.Add(in m, new Color(0.6f, 0.95f, 1f, FlagOpacity).linear);
            return true;
        }

        // A waypoint is drawn on the terrain at its position; a target entity ends
        // where TargetPoint places it.
        private void Orders(float startX, float startY)
        {
            // Skipped orders leave the start point unchanged, so the next segment starts from the
            // last point drawn. first stays true until a segment is drawn.
            float ax = startX, ay = startY, aLift = UnitOriginLift;
            bool first = true;
            EntityTable ents = World.Entities;
            for (int i = 0; i < _orders.Count; i++)
            {
                ParsedOrder o = _orders[i];
                if (o.Kind == (int)CommanderOrderKind.HoldPosition) continue; // Stop clears the queue; there is nothing to draw.
                Color tint = Tint(o.Kind);
                float bx, by;
                if (IsEntityOrder(o.Kind))
                {
                    if (!ents.TryGetIndex(o.TargetId, out int ti)
                        || !TargetPoint(ref ents[ti], out bx, out by))
                        continue; // Target unknown or not visible.
                    Ring(_targetRings, bx, by,
                        WithAlpha(tint, TargetRingOpacity));
                }
                else
                {
                    bx = (float)o.X;
                    by = (float)o.Y;
                    // Last is judged by list index, so the final ring appears only when the final
                    // entry is a position order.
                    bool last = i == _orders.Count - 1;
                    Ring(last ? _finalRings : _pointRings, bx, by,
                        WithAlpha(tint, last ? ActiveOpacity : QueuedOpacity));
                }
                Run(first ? _active : _queued, ax, ay, aLift, bx, by,
                    WithAlpha(tint, first ? ActiveOpacity : QueuedOpacity));
                ax = bx; ay = by; aLift = 0f; first = false;
            }
        }

        // Where an entity-carrying order ends on screen. A structure ends at its
        // centre; an enemy at its own position, but only while that spot is visible;
        // anything else at its position.
        private static bool TargetPoint(ref EntityRecord target, out float x, out float y)
        {
            switch (target.Kind)
            {
                case EntityKind.Structure:
                    Vector3 c = OverlayGeometry.StructureCentreWorld(in target);
                    x = c.x; y = c.z;
                    return true;
                case EntityKind.Enemy:
                    x = target.X; y = target.Y;
                    // A hidden enemy returns false, so its order draws no line and no ring.
                    return World.VisibleAt(target.X, target.Y);
                default:
                    x = target.X; y = target.Y;
                    return true;
            }
        }

        private void Ring(MarkPool pool, float x, float z, Color color)
        {
            pool.Add(Matrix4x4.Translate(W(x, Surface(x, z) + FloatY, z)), color);
        }

        private static void Run(MeshBatch batch,
            float ax, float ay, float aLift, float bx, float by, Color color)
        {
            float dx = bx - ax, dy = by - ay;
            float length = Mathf.Sqrt(dx * dx + dy * dy);
            // Pieces are ceil(length / 1), clamped to 1..8. A run of 3.2 gives 4 pieces of 0.8, a
            // run of 20 gives 8 pieces of 2.5, and a zero-length run still draws one piece.
            int pieces = Mathf.Max(1, Mathf.Min(DrapeMaxPieces,
                Mathf.CeilToInt(length / DrapeStep)));
            // aLift applies only to the first vertex, so the first piece slopes down to the
            // terrain.
            float ux = ax, uy = ay, uSurface = Surface(ax, ay) + FloatY + aLift;
            for (int i = 1; i <= pieces; i++)
            {
                float t = i / (float)pieces;
                float vx = ax + dx * t, vy = ay + dy * t;
                float vSurface = Surface(vx, vy) + FloatY;
                // W takes height second, so map y becomes world z.
                batch.Line(W(ux, uSurface, uy), W(vx, vSurface, vy), color);
                ux = vx; uy = vy; uSurface = vSurface;
            }
        }

        public int Submit(Camera camera)
            => _active.Submit() + _queued.Submit()
               + _pointRings.Submit(camera) + _finalRings.Submit(camera)
               + _targetRings.Submit(camera) + _poles.Submit(camera) + _pennants.Submit(camera);

        public void Shutdown()
        {
            _active?.Release();
            _queued?.Release();
            _pointRings?.Release(); _finalRings?.Release(); _targetRings?.Release();
            _poles?.Release(); _pennants?.Release();
        }
    }
}
