using System.Collections.Generic;
using System.Globalization;
using Colyseus.Schema;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// The cursor's play-mode projection: the translucent ghost of the
    /// structure being placed, the drag preview of a run, the demolish box,
    /// the placement-range rings, flow arrows, port markers and the hover
    /// patch under the pointer.
    /// </summary>
    public sealed class GhostOverlay : IOverlay
    {
        private const float GhostOpacity = 0.55f;
        private const float SurfaceLift = 0.02f;
        private const float ArrowFloatY = 0.9f;
        private const float IoArrowFloatY = 0.5f;
        private const float IndicatorFloatY = 0.05f;
        private const float MiningCellLift = 0.24f;
        private const float FrameBar = 0.07f;       // per-footprint-tile gizmo thickness
        private const float RingFloatY = 0.04f;
        /// <summary>Arrow offset along the side rot for a splitter's side
        /// glyphs (one cell outside the body).</summary>
        private const float SplitterArrowOffset = 1f;

        // Rotation step → world direction on the ground plane.
        private static readonly int[] RotWx = { 1, 0, -1, 0 };
        /// <summary>
        /// Index by rotation 0..3: 0 → +x, 1 → +z, 2 → -x, 3 → -z.
        /// </summary>
        private static readonly int[] RotWz = { 0, 1, 0, -1 };

        private ModelDraws _models;
        private ModelDraws _boxes;      // demolish: building box
        private MeshBatch _frames;      // footprint frames
        private MeshBatch _hover;       // the hover patch under the cursor
        private MarkPool _arrows;       // belt/bridge direction arrows
        private MarkPool _ports;        // one arrow per port
        private MarkPool _cells;        // mining: remaining/spent nodes in reach

        // Placement range: a filled reach disc + the deadzone ring,
        // both hugging the terrain.
        private GroundBand _range;
        private GroundBand _deadZone;

        private readonly List<Matrix4x4> _portList = new List<Matrix4x4>(8);
        private readonly List<Color> _portColors = new List<Color>(8);
        private readonly List<Matrix4x4> _arrowList = new List<Matrix4x4>(16);
        private readonly List<Matrix4x4> _cellList = new List<Matrix4x4>(16);
        private readonly List<Matrix4x4> _spentCellList = new List<Matrix4x4>(16);
        /// <summary>
        /// -1 is also the version Frame uses for an absent preview or demolish hover.
        /// </summary>
        private int _ghostVersion = -1;
        private int _previewVersion = -1;
        private int _demolishVersion = -1;
        private int _modeVersion = -1;
        /// <summary>
        /// long.MinValue means no ring is built, so the next Rings call always rebuilds.
        /// </summary>
        private long _ringKey = long.MinValue;
        /// <summary>
        /// An x of int.MinValue never matches a real cell, so the first hover always builds the
        /// patch.
        /// </summary>
        private Vector2Int _hoverCell = new Vector2Int(int.MinValue, 0);

        public int ModelDrawCount => _models == null ? 0 : _models.Count;

        public void Init()
        {
            _models = new ModelDraws("Ghost", OverlayDraw.Vertex("Ghost", OverlayQueue.Cursor, true,
                CullMode.Back, false, 0f, true));
            _boxes = new ModelDraws("DemolishBox", OverlayDraw.Vertex("DemolishBox", OverlayQueue.Cursor, true,
                CullMode.Off, false, 0f, false));
            _frames = new MeshBatch("GhostFrames", OverlayDraw.Vertex("GhostFrames", OverlayQueue.Cursor,
                depthTest: true, CullMode.Off, vertexColor: true), MeshTopology.Triangles);
            _hover = new MeshBatch("HoverPatch", OverlayDraw.Vertex("HoverPatch", OverlayQueue.Cursor, depthTest: true,
                CullMode.Off, vertexColor: true), MeshTopology.Triangles);
            _arrows = new MarkPool("GhostArrows", OverlayMeshes.Arrow,
                OverlayDraw.Mark("GhostArrows", OverlayQueue.Cursor, true));
            _ports = new MarkPool("GhostPorts", DockMarks.Mark,
                OverlayDraw.Mark("GhostPorts", 3003, true));
            _cells = new MarkPool("MiningCell", OverlayMeshes.SquareRing,
                OverlayDraw.Mark("MiningCell", OverlayQueue.Cursor, true));
            _range = new GroundBand("PlacementRange", OverlayDraw.Hex(CursorColors.Valid, 0.75f),
                RingFloatY, 16384, OverlayQueue.Band);
            _deadZone = new GroundBand("PlacementDeadZone", OverlayDraw.Hex(CursorColors.Invalid, 0.6f),
                RingFloatY, 2048, OverlayQueue.Band);
            // Resetting the cached versions makes the first Frame rebuild whenever any state
            // version differs from -1.
            _ghostVersion = _previewVersion = _demolishVersion = _modeVersion = -1;
        }

        public void Frame(in OverlayFrame f)
        {
            GameUiState state = f.State;
            BuildTool tool = GameBuild.Tool;
            // With no state everything is hidden, including the hover patch.
            if (state == null) { Hide(); return; }
            GhostState ghost = state.Ghost;
            BuildPreview preview = tool?.Preview;
            DemolishHover demolish = tool?.Demolish;
            // Rebuild only when the ghost, the preview, the demolish hover or
            // the mode changed — never per frame.
            int previewVersion = preview?.Version ?? -1;
            int demolishVersion = demolish?.Version ?? -1;
            if (ghost.Version != _ghostVersion || previewVersion != _previewVersion ||
                demolishVersion != _demolishVersion || state.ModeVersion != _modeVersion)
            {
                _ghostVersion = ghost.Version;
                _previewVersion = previewVersion;
                _demolishVersion = demolishVersion;
                _modeVersion = state.ModeVersion;
                Rebuild(state, ghost, preview, demolish);
            }
            // Per-frame: collect the pooled billboards from the rebuilt lists
            // (the lists stay stable until the next rebuild).
            for (int i = 0; i < _arrowList.Count; i++)
                _arrows.Add(_arrowList[i], new Color(1f, 1f, 1f, 0.95f));
            for (int i = 0; i < _portList.Count; i++)
                _ports.Add(_portList[i], _portColors[i]);
            Color cellColor = OverlayDraw.Hex(0x0B_E3_FF, 0.95f);
            for (int i = 0; i < _cellList.Count; i++)
                _cells.Add(_cellList[i], cellColor);
            Color spent = OverlayDraw.Hex(0x8A_8F_98, 0.8f);
            for (int i = 0; i < _spentCellList.Count; i++)
                _cells.Add(_spentCellList[i], spent);
            // The hover patch runs outside the version check because pointer movement changes none
            // of the versions.
            HoverPatch(state);
        }

        private void Hide()
        {
            _models.Clear();
            _boxes.Clear();
            _arrowList.Clear();
            _portList.Clear();
            _portColors.Clear();
            _cellList.Clear();
            _spentCellList.Clear();
            // An empty Begin/End pair empties the frame batch; it is skipped when the batch is
            // already empty.
            if (_frames.VertexCount > 0) { _frames.Begin(); _frames.End(); }
            _range.Visible = false;
            _deadZone.Visible = false;
            // Resetting the key makes a ring that is shown again rebuild its geometry instead of
            // reusing old geometry.
            _ringKey = long.MinValue;
            _hover.Visible = false;
            // Resetting only the ghost version is enough to force a rebuild on the next frame that
            // has state.
            _ghostVersion = -1;
        }

        /// <summary>The one place the scene changes — only when the ghost, the
        /// preview, the demolish hover or the mode actually did.</summary>
        private void Rebuild(GameUiState state, GhostState ghost, BuildPreview preview,
            DemolishHover demolish)
        {
            _models.Clear();
            _boxes.Clear();
            _arrowList.Clear();
            _portList.Clear();
            _portColors.Clear();
            _cellList.Clear();
            _spentCellList.Clear();
            // Every Frame call in the branches below must sit between this Begin and the End after
            // them.
            _frames.Begin();
            bool rings = false;
            // A non-empty drag preview takes precedence over the single ghost, and only the single
            // ghost draws range rings.
            if (preview != null && preview.Kind != PreviewKind.None && preview.Tiles.Count > 0)
                Preview(preview);
            else if (ghost.Visible && state.Mode.Kind == ModeKind.Build)
            {
                Ghost(ghost);
                rings = Rings(ghost);
            }
            // The demolish box is independent of the preview and ghost branch above, so both can
            // be drawn in the same rebuild.
            if (demolish != null && demolish.Visible && state.Mode.Kind == ModeKind.Demolish)
            {
                // A unit box scaled to the footprint, tinted over the structure
                // under the cursor.
                int boxRot = TypeTables.FootprintRotOf(demolish.StructureType, demolish.Rot, demolish.BaseRot);
                Vector2 centre = OverlayGeometry.CentreWorld(demolish.StructureType, demolish.X, demolish.Y, boxRot);
                Vector2Int fp = OverlayGeometry.Footprint(demolish.StructureType, boxRot);
                float baseY = World.HeightAt(demolish.X, demolish.Y);
                Matrix4x4 box = Matrix4x4.TRS(OverlayDraw.W(centre.x, baseY, centre.y),
                    Quaternion.identity, new Vector3(fp.x, 1f, fp.y));
                _boxes.AddMesh(OverlayMeshes.HighlightBox, in box,
                    OverlayDraw.Hex(demolish.Refused ? CursorColors.Stalled : CursorColors.Invalid, 0.3f));
            }
            _frames.End();
            // Rings that were not redrawn in this rebuild are hidden and their key is dropped.
            if (!rings)
            {
                _range.Visible = false;
                _deadZone.Visible = false;
                _ringKey = long.MinValue;
            }
        }

        // --- tint ----------------------------------------------

        private static Color GhostColor(PlacementVerdict verdict)
            => OverlayDraw.Hex(CursorColors.Verdict(verdict), GhostOpacity);

        // --- cursor ghost ----------------------------------------------------

        private static bool IsRunFamily(int type)
            => TypeTables.IsBeltTileType(type)
            || TypeTables.IsSplitterType(type)
            || TypeTables.IsWallType(type)
            || type == (int)StructureType.Depot;

        private void Ghost(GhostState ghost)
        {
            int type = ghost.StructureType;
            int x = ghost.X, y = ghost.Y, rot = ghost.Rot;
            Color tint = GhostColor(ghost.Verdict);
            _models.Add(ModelLibrary.ForType(type), ModelDraws.StructureRoot(type, x, y, rot, SurfaceLift), tint);
            Vector2 centre = OverlayGeometry.CentreWorld(type, x, y, rot);
            Vector2Int fp = OverlayGeometry.Footprint(type, rot);
            // The height is sampled at the anchor tile, not at the footprint centre, and is shared
            // by the frame and the markers.
            float h = World.HeightAt(x, y);
            Frame(centre.x, centre.y, fp.x, fp.y, h + IndicatorFloatY,
                OverlayDraw.Hex(CursorColors.Verdict(ghost.Verdict), 0.95f));
            // A node-bound structure lights the cell it would work.
            if (TypeTables.NodeBoundResource(type) != null)
                _cellList.Add(Matrix4x4.Translate(
                    OverlayDraw.W(x + 0.5f, h + MiningCellLift, y + 0.5f)));
            // CrystalLaser — every crystal deposit in its reach, lit.
            if (type == (int)StructureType.CrystalExtractor) CrystalsInRange(centre);
            if (TypeTables.IsBeltTileType(type))
            {
                Arrow(centre.x, h + ArrowFloatY, centre.y, rot);
            }
            else if (TypeTables.IsSplitterType(type))
            {
                // Input glyph behind the body + output glyphs on the
                // splitter's (rot ∓ 1) sides.
                int backward = (rot + 2) % 4;
                int left = (rot + 3) % 4;
                int right = (rot + 1) % 4;
                SideArrow(centre, h, backward, rot);
                SideArrow(centre, h, left, left);
                SideArrow(centre, h, right, right);
                // A splitter with more than two outputs also feeds forward.
                if (TypeTables.SplitterOutputSides(type) > 2)
                    SideArrow(centre, h, rot, rot);
            }
            else if (TypeTables.HasIoPorts(type))
            {
                IoPort[] ports = TypeTables.StructureIoPorts(type, rot);
                int outs = DockMarks.OutputCount(type);
                // index counts outputs only, so each output gets its own colour slot while inputs
                // do not advance it.
                int index = 0;
                for (int p = 0; p < ports.Length; p++)
                {
                    PortArrows.ArrowOf(in ports[p], x, y, out int ax, out int ay, out int dir);
                    Vector3 pos = OverlayDraw.W(ax + 0.5f, World.HeightAt(ax, ay) + 0.08f, ay + 0.5f);
                    _portList.Add(Matrix4x4.TRS(pos, OverlayDraw.Facing(dir), Vector3.one));
                    _portColors.Add(DockMarks.PortColor(ports[p].Input, outs, index));
                    if (!ports[p].Input) index++;
                }
            }
        }

        /// <summary>Every crystal deposit in the laser's reach, lit:
        /// remaining ones in the cell colour, spent ones muted.</summary>
        private void CrystalsInRange(Vector2 centre)
        {
            MapInfo map = World.Map;
            if (map == null) return;
            // Without session state, nodes is null and every deposit counts as remaining.
            MapSchema<NodeState> nodes = GameSession.Current?.State?.nodes;
            IReadOnlyList<MapNodeCell> all = MapFeatures.Nodes;
            for (int n = 0; n < all.Count; n++)
            {
                MapNodeCell cell = all[n];
                if (cell.Resource != "crystal" ||
                    !CursorColors.InCrystalLaserRange(centre.x, centre.y,
                        cell.X, cell.Y)) continue;
                bool spent = nodes != null &&
                             nodes.TryGetValue((cell.Y * map.Size + cell.X)
                                 .ToString(CultureInfo.InvariantCulture), out NodeState state)
                             && state != null && state.remaining <= 0;
                Matrix4x4 m = Matrix4x4.Translate(OverlayDraw.W(cell.X + 0.5f,
                    World.HeightAt(cell.X, cell.Y) + MiningCellLift, cell.Y + 0.5f));
                (spent ? _spentCellList : _cellList).Add(m);
            }
        }

        private void SideArrow(Vector2 c, float groundY, int sideRot, int pointRot)
            => Arrow(c.x + RotWx[sideRot] * SplitterArrowOffset, groundY + 0.5f,
                    c.y + RotWz[sideRot] * SplitterArrowOffset, pointRot);

        private void Arrow(float wx, float h, float wz, int rot)
        {
            Matrix4x4 m = Matrix4x4.TRS(OverlayDraw.W(wx, h, wz),
                OverlayDraw.Facing(rot), Vector3.one);
            _arrowList.Add(m);
        }

        /// <summary>A thin four-bar frame around the footprint's bounds —
        /// crisp where the translucent tint blurs the edge.</summary>
        private void Frame(float cx, float cz, float w, float h, float y, Color color)
        {
            // The top and bottom bars span the full width, and the side bars are inset by one bar
            // so the corners are not drawn twice under alpha blending.
            float x0 = cx - w * 0.5f, x1 = cx + w * 0.5f, z0 = cz - h * 0.5f, z1 = cz + h * 0.5f;
            float bar = FrameBar;
            FlatQuad(x0, z0, x1, z0 + bar, y, color);
            FlatQuad(x0, z1 - bar, x1, z1, y, color);
            FlatQuad(x0, z0 + bar, x0 + bar, z1 - bar, y, color);
            FlatQuad(x1 - bar, z0 + bar, x1, z1 - bar, y, color);
        }

        private void FlatQuad(float x0, float z0, float x1, float z1,
            float y, Color color)
            => _frames.Quad(OverlayDraw.W(x0, y, z0), OverlayDraw.W(x1, y, z0),
                OverlayDraw.W(x1, y, z1), OverlayDraw.W(x0, y, z1), color);

        // --- the placement-range ring ----------------------------------

        /// <summary>The ring behind the ghost — the reach circle for turrets,
        /// the siting or coverage radius otherwise. Weapon → green, unfed
        /// power structure → amber, anything else → blue.</summary>
        private bool Rings(GhostState ghost)
        {
            if (!CursorColors.PlacementRange(ghost.StructureType, out float max, out float min,
                    out bool weapon)) return false;
            Vector2 centre = OverlayGeometry.CentreWorld(ghost.StructureType, ghost.X, ghost.Y, ghost.Rot);
            int hex = CursorColors.RingHex(ghost.StructureType, weapon, ghost.FeederId);
            // Signature — type, centre, colour: the ring is rebuilt only when
            // one of them changes.
            long key = ((long)ghost.StructureType << 40)
                     ^ ((long)Mathf.RoundToInt(centre.x * 2f) << 20)
                     ^ Mathf.RoundToInt(centre.y * 2f)
                     ^ (hex == CursorColors.Stalled ? 1L << 62 : 0);
            // Visibility is set on every call, before the key check, so a cached ring still shows.
            _range.Visible = true;
            _deadZone.Visible = min > 0f;
            if (key == _ringKey) return true;
            _ringKey = key;
            _range.SetColor(OverlayDraw.Hex(hex, 0.75f));
            _range.Begin();
            _range.Ring(centre.x, centre.y, max, filled: true);
            _range.End();
            // Begin/End always run, so a ring that no longer has a deadzone empties its old
            // deadzone geometry.
            _deadZone.Begin();
            if (min > 0f) _deadZone.Ring(centre.x, centre.y, min, filled: false);
            _deadZone.End();
            return true;
        }

        // --- drag preview ----------------------------------------------

        private void Preview(BuildPreview preview)
        {
            IReadOnlyList<PreviewTile> tiles = preview.Tiles;
            bool isWall    = preview.Kind == PreviewKind.WallRun;
            bool isBridge  = preview.Kind == PreviewKind.Underground;
            bool oneArrow  = isWall || isBridge;
            // The arrow of a wall run: its last valid tile.
            int arrowTile = -1;
            for (int i = 0; i < tiles.Count; i++)
            {
                PreviewTile tile = tiles[i];
                // One palette with the ghost (CursorColors.Verdict).
                Color color = GhostColor(tile.Verdict);
                if (isWall || isBridge)
                {
                    // Wall runs pick a straight or corner variant by turn
                    // direction:
                    //   curr ccw next  = "corner"
                    //   curr  cw next  = "cornerReverse"
                    //
                    // A bridge's first tile dives and its last rises, both
                    // turned to the drag direction; the span between is framed.
                    string variant = "straight";
                    int modelRot = tile.Rot;
                    int kind = preview.StructureType;
                    if (isWall && i > 0)
                    {
                        int prev = tiles[i - 1].Rot;
                        // The difference is normalised to 0..3. For example, prev 3 and curr 0
                        // give (-3 % 4 + 4) % 4 = 1, a CCW corner. A delta of 2 stays straight.
                        int delta = ((tile.Rot - prev) % 4 + 4) % 4;
                        // A corner model takes the previous tile's rotation, not its own.
                        if (delta == 1) { variant = "corner"; modelRot = prev; }   // CCW turn
                        else if (delta == 3) { variant = "cornerReverse"; modelRot = prev; } // CW turn
                    }
                    if (isBridge)
                    {
                        modelRot = preview.Rot;
                        // Middle bridge tiles get a null variant, which draws a frame instead of a
                        // model.
                        variant = i == 0 ? "dive" : i == tiles.Count - 1 ? "rise" : null;
                        // Bridge end models always come from BridgeAccess, whatever the preview's
                        // structure type.
                        kind = (int)StructureType.BeltDive;
                    }
                    float h = World.HeightAt(tile.X, tile.Y);
                    if (variant != null)
                    {
                        TypeInfo info = Catalog.Get(kind);
                        // A missing variant falls back to the type's base model. With no catalog
                        // entry, an empty model name is passed on.
                        string model = info?.Variant(variant) ?? "";
                        if (string.IsNullOrEmpty(model) && info != null) model = info.model;
                        _models.Add(model, ModelDraws.StructureRoot(kind, tile.X, tile.Y, modelRot, SurfaceLift), color);
                    }
                    else
                        Frame(tile.X + 0.5f, tile.Y + 0.5f, 1f, 1f, h + IndicatorFloatY,
                            OverlayDraw.WithAlpha(color, 0.95f));
                    // Only valid tiles move the arrow. For bridges arrowTile is set here but the
                    // arrow position is taken from the last tile instead.
                    if (tile.Verdict == PlacementVerdict.Valid) arrowTile = i;
                }
                else
                {
                    int type = preview.StructureType;
                    _models.Add(ModelLibrary.ForType(type),
                        ModelDraws.StructureRoot(type, tile.X, tile.Y, tile.Rot, SurfaceLift), color);
                    Vector2 c = OverlayGeometry.CentreWorld(type, tile.X, tile.Y, tile.Rot);
                    Vector2Int fp = OverlayGeometry.Footprint(type, tile.Rot);
                    Frame(c.x, c.y, fp.x, fp.y, World.HeightAt(tile.X, tile.Y) + IndicatorFloatY,
                        OverlayDraw.Hex(CursorColors.Verdict(tile.Verdict), 0.95f));
                }
            }
            // Only wall and bridge runs get arrows.
            if (!oneArrow && !isBridge) return;
            // A bridge's arrow sits on its last tile, a wall run's on its last
            // valid tile — plus one on the first tile when that differs.
            int idx = isBridge ? tiles.Count - 1 : arrowTile;
            if (idx >= 0)
            {
                PreviewTile t = tiles[idx];
                int arrowRot = isBridge ? preview.Rot : t.Rot;
                Arrow(t.X + 0.5f, World.HeightAt(t.X, t.Y) + ArrowFloatY, t.Y + 0.5f, arrowRot);
                // A second arrow is added on the first tile only when it differs from the arrow
                // tile, so a single-tile run gets one arrow.
                if (idx != 0)
                {
                    PreviewTile first = tiles[0];
                    Arrow(first.X + 0.5f, World.HeightAt(first.X, first.Y) + ArrowFloatY,
                        first.Y + 0.5f, isBridge ? preview.Rot : first.Rot);
                }
            }
        }

        // --- hover patch under the cursor -----------------------------

        /// <summary>A faint patch on the tile under the pointer, hidden in the
        /// editor.</summary>
        private void HoverPatch(GameUiState state)
        {
            Vector2Int probe = default;
            // The patch is hidden in the editor, after defeat, with no pointer, with the pointer
            // off the world, or when no cell resolves.
            if (state.Defeated ||
                PerimeterInput.Pointer == null || !PerimeterInput.Pointer.OverWorld ||
                !PerimeterInput.PointerCell(out probe))
            {
                _hover.Visible = false;
                return;
            }
            Vector2Int cell = default;
            PerimeterInput.PointerCell(out cell);
            _hover.Visible = true;
            // The visibility flag is set every frame, but the mesh is rebuilt only when the cell
            // changes.
            if (cell == _hoverCell) return;
            _hoverCell = cell;
            _hover.Begin();
            // Two triangles whose diagonal alternates with the cell's parity.
            Color c = new Color(1f, 1f, 1f, 0.15f);
            const float half = 0.5f;
            float cx = cell.x + half, cz = cell.y + half;
            int v00 = _hover.Vertex(Corner(cx - half, cz - half), c, default);
            int v10 = _hover.Vertex(Corner(cx + half, cz - half), c, default);
            int v01 = _hover.Vertex(Corner(cx - half, cz + half), c, default);
            int v11 = _hover.Vertex(Corner(cx + half, cz + half), c, default);
            // + binds tighter than &, so this is the parity of x + y. Odd cells split along
            // v00–v11 and even cells along v01–v10, which gives a checkerboard of diagonals.
            if ((cell.x + cell.y & 1) == 1)
            {
                _hover.Triangle(v00, v01, v11);
                _hover.Triangle(v00, v11, v10);
            }
            else
            {
                _hover.Triangle(v00, v01, v10);
                _hover.Triangle(v01, v11, v10);
            }
            _hover.End();
        }

        /// <summary>A tile corner on the overlay surface, lifted a little so the
        /// patch follows the relief.</summary>
        private static Vector3 Corner(float wx, float wz)
            => OverlayDraw.W(wx, OverlayDraw.Surface(wx, wz) + SurfaceLift, wz);

        // --- draw order -------------------------------------------------------

        public int Submit(Camera camera)
        {
            // The return value is the sum of every part's submit count.
            return _range.Submit() + _deadZone.Submit() + _frames.Submit()
                 + _models.Submit() + _boxes.Submit()
                 + _arrows.Submit(camera) + _ports.Submit(camera)
                 + _cells.Submit(camera) + _hover.Submit();
        }

        public void Shutdown()
        {
            // Every overlay disposes its own meshes/materials.
            _models?.Release();
            _boxes?.Release();
            _frames?.Release();
            _hover?.Release();
            _arrows?.Release();
            _ports?.Release();
            _cells?.Release();
            _range?.Release();
            _deadZone?.Release();
        }
    }

    /// <summary>
    /// The port HUD: while a belt, splitter or depot is in hand, one
    /// marker outside each port of every built structure, pointing the way
    /// its items flow.
    /// </summary>
    public sealed class PortArrows : IOverlay
    {
        private readonly List<Matrix4x4> _arrows = new List<Matrix4x4>(512);
        private readonly List<Color> _colors = new List<Color>(512);
        private MarkPool _pool;
        /// <summary>
        /// These sentinels force a rebuild on the first frame in which the HUD is shown.
        /// </summary>
        private int _signature = int.MinValue;
        private int _structures = -1;

        // Rotation step → world direction, as in GhostOverlay.
        private static readonly int[] RotWx = { 1, 0, -1, 0 };
        private static readonly int[] RotWz = { 0, 1, 0, -1 };

        public int Count => _arrows.Count;

        /// <summary>Whether the HUD belongs on screen right now: only while a
        /// belt, splitter or depot ghost is in hand.</summary>
        public static bool ShownFor(in GameMode mode)
        {
            if (mode.Kind != ModeKind.Build) return false;
            int t = mode.StructureType;
            return TypeTables.IsBeltTileType(t) ||
                   TypeTables.IsSplitterType(t) ||
                   t == (int)StructureType.Depot;
        }

        /// <summary>The cell one step outside a port and the direction its
        /// marker points: inward for inputs, outward for outputs.</summary>
        public static void ArrowOf(in IoPort port, int x, int y,
            out int cellX, out int cellY, out int pointRot)
        {
            // The side is normalised into 0..3 first, so -1 maps to 3 and 5 maps to 1.
            int side = (port.Side % 4 + 4) % 4;
            cellX = x + port.Dx + RotWx[side];
            cellY = y + port.Dy + RotWz[side];
            // An output marker points along the side, away from the structure. An input marker
            // points the opposite way, for example side 0 gives pointRot 2.
            pointRot = port.Input ? (side + 2) % 4 : side;
        }

        public void Init()
        {
            _pool = new MarkPool("PortArrows", DockMarks.Mark,
                OverlayDraw.Mark("PortArrows", 3003, true));
            _signature = int.MinValue;
        }

        public void Frame(in OverlayFrame f)
        {
            // Outside the modes that show the HUD nothing is added to the pool, but the lists and
            // the cached signature are kept.
            if (f.State == null || !ShownFor(f.State.Mode)) return;
            // Rebuild only when the structure signature or the structure
            // count changes.
            int signature = OverlayRules.StructureSignature;
            // The structure count is walked on every frame while the HUD is shown.
            int structures = CountStructures();
            if (signature != _signature || structures != _structures)
            {
                _signature = signature;
                _structures = structures;
                Rebuild();
            }
            // Per-frame: collect the billboards (_arrows/_colors stay stable
            // until the next rebuild).
            for (int i = 0; i < _arrows.Count; i++)
                _pool.Add(_arrows[i], _colors[i]);
        }

        private static int CountStructures()
        {
            EntityTable entities = World.Entities;
            int count = 0;
            for (int i = 0; i < entities.Count; i++)
                if (entities[i].Kind == EntityKind.Structure) count++;
            return count;
        }

        /// <summary>One marker per port of every built structure.</summary>
        private void Rebuild()
        {
            _arrows.Clear();
            _colors.Clear();
            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord record = ref entities[i];
                if (record.Kind != EntityKind.Structure) continue;
                if (!TypeTables.HasIoPorts(record.Type)) continue;
                Vector2Int a = OverlayGeometry.Anchor(in record);
                IoPort[] ports = TypeTables.StructureIoPorts(record.Type,
                    TypeTables.NormalizeRotSteps(record.Rot));
                int outs = DockMarks.OutputCount(record.Type);
                int index = 0;
                for (int p = 0; p < ports.Length; p++)
                {
                    PortArrows.ArrowOf(in ports[p], a.x, a.y, out int px, out int py, out int dir);
                    Vector3 p0 = OverlayDraw.W(px + 0.5f, World.HeightAt(px, py) + 0.08f, py + 0.5f);
                    _arrows.Add(Matrix4x4.TRS(p0, OverlayDraw.Facing(dir), Vector3.one));
                    _colors.Add(DockMarks.PortColor(ports[p].Input, outs, index));
                    if (!ports[p].Input) index++;
                }
            }
        }

        public int Submit(Camera camera) => _pool.Submit(camera);

        public void Shutdown()
        {
            _pool?.Release();
            _arrows.Clear();
            _colors.Clear();
        }
    }
}
