/*
 * Keeps the client's picture of belts in step with the world each frame and hands it to a
 * BeltFill, which does the drawing: belt pieces grouped by tier and shape, build-site ghosts,
 * items on belts, and crates held in or leaving splitters. Frame runs a fixed order: begin the
 * fill, read the newest item message, compare structures with the stored copies, reload the
 * simulation's shape facts when their version changes, rebuild the groups when anything is dirty,
 * then draw sites, step splitters and queue crates before scheduling. _dirty is raised by tracking
 * and by fact changes and cleared only by RebuildShapes. Init must run before Frame, since it
 * creates _fill and _slots, which Shutdown disposes.
 */
using UnityEngine;
using Perimeter.Sim;

namespace Perimeter.Client.Structures
{
    // Belt bands, build sites and the ITEMS ON THEM.
    //
    // Run mesh construction is pure data (BeltMeshes). The simulation SENDS
    // positioned items, this module only TRAVELS them.
    internal sealed class BeltSystem : IFrameSystem
    {
        // Tiles per second.
        private const float BandSpeed = 1f;
        /// <summary>
        /// An exit's Travelled grows by this times dt, so an exit with legs totalling 1.5 tiles, if
        /// no belt item takes it over, retires after 1.5 seconds.
        /// </summary>
        private const float CrossingSpeed = 1f; // tiles per second through a splitter
        private const float HeldSpacing = 0.32f; // tiles between held piles
        private const float HeldSpanTiles = 0.5f; // the whole queue never reaches past this
        /// <summary>
        /// Held piles close this share of their gap each frame, capped at 1: at dt = 0.0167 that is
        /// about 0.2 of the remaining distance.
        /// </summary>
        private const float HeldEasePerSecond = 12f;
        /// <summary>
        /// An item whose sideways distance from an exit's lane line is more than this is not
        /// matched to that exit.
        /// </summary>
        private const float LaneHalfWidth = 0.55f; // crossways to an exit's lane
        /// <summary>
        /// Also the window for retiring: a matched item 0.15 tiles or less ahead of the crate ends
        /// the exit. Items more than this behind the crate are skipped.
        /// </summary>
        private const float HandoffTiles = 0.15f; // the slot never standing closer than this behind
        /// <summary>
        /// Exponential rate used when a site's displayed progress eases toward its target; a gap of
        /// BuildProgressSnap or less is closed at once.
        /// </summary>
        private const float BuildProgressRate = 4f;
        private const float BuildProgressSnap = 0.005f;
        /// <summary>
        /// Static, and shared by the fill message and the splitter matching that both read _items;
        /// always a multiple of 4.
        /// </summary>
        private static int _itemCount; // float count (x 4 per item)
        private static int _transitCount;
        private int _mapSize;
        /// <summary>
        /// Kept in [0, 1) by Mathf.Repeat and pushed into both band materials each frame.
        /// </summary>
        private float _bandOffset;
        private DrawPool _itemFallback;
        private DrawPool _pad;
        private PoolSlots _slots;
        private BeltFill _fill;
        /// <summary>
        /// Keyed by entity id; holds the last seen state of every belt tile, compared field by
        /// field in TrackBelts.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, BeltCell> _belts = new(4096);
        /// <summary>
        /// Splitter entity id to its cell, packed with Key.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, long> _splitterCells = new(64);
        /// <summary>
        /// Keyed by the fact's Id, which RebuildShapes looks up with the entity id.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, BeltFact> _facts = new(4096);
        private readonly System.Collections.Generic.Dictionary<int, SiteGhost> _sites = new(256);
        // 2 tiers x 15 shapes, one table each.
        private readonly System.Collections.Generic.List<Matrix4x4>[, ] _matrices = new System.Collections.Generic.List<Matrix4x4>[2, 15];
        /// <summary>
        /// Parallel to _matrices and _tints: index [tier, shape], shape in ShapeNames order, and
        /// the fill's group id is tier * 15 + shape.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector4>[,] _owners = new System.Collections.Generic.List<Vector4>[2, 15];
        private readonly System.Collections.Generic.List<float>[,] _tints = new System.Collections.Generic.List<float>[2, 15];
        /// <summary>
        /// Filled lazily by Rig and emptied by Shutdown.
        /// </summary>
        private readonly ModelRig[,] _rigs = new ModelRig[2, 15];
        /// <summary>
        /// The six _site lists are parallel: entry i of each belongs to the same site, and all are
        /// refilled together by RebuildShapes.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _siteIds = new(256);
        private readonly System.Collections.Generic.List<Matrix4x4> _siteMatrices = new(256);
        private readonly System.Collections.Generic.List<Matrix4x4> _sitePads = new(256);
        private readonly System.Collections.Generic.List<Vector4> _siteOwners = new(256);
        private readonly System.Collections.Generic.List<float> _siteBaseY = new(256);
        private readonly System.Collections.Generic.List<int> _siteTier = new(256);
        private readonly Plane[] _planes = new Plane[6];
        // local-tile unit directions: +x, +y, -x, -y
        private static readonly int[] DirX = { 1, 0, -1, 0 };
        /// <summary>
        /// Indexed by a rotation step 0..3, so step 1 points to +y and step 3 to -y.
        /// </summary>
        private static readonly int[] DirY = { 0, 1, 0, -1 };
        // AssetRegistry's shape order
        private static readonly string[] ShapeNames = { "straight", "corner", "cornerReverse", "merger", "tee", "teeReverse", "cross", "inlet", "outlet", "dive", "rise", "diveCorner", "diveCornerReverse", "riseCorner", "riseCornerReverse" };
        private static readonly int BandOffsetId = Shader.PropertyToID("_BandOffset");
        /// <summary>
        /// Keyed by the splitter id found in transit records, not by the entity id used in
        /// _splitterCells.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, SplitterVisual> _splitters = new(16);
        private readonly System.Collections.Generic.HashSet<int> _present = new();
        private readonly System.Collections.Generic.List<int> _drop = new(16);
        /// <summary>
        /// Scratch lists reused by ReadTransits so a record allocates no new lists.
        /// </summary>
        private readonly System.Collections.Generic.List<Pile> _vacated = new(8);
        private readonly System.Collections.Generic.List<Pile> _leftovers = new(8);
        private readonly System.Collections.Generic.List<Pile> _next = new(8);
        /// <summary>
        /// Indices of belt items (item j starts at float j * 4) that exit crates stand in for this
        /// frame; filled in StepSplitters, then handed to the fill in QueueItems.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _claimed = new();
        private bool _dirty = true;
        /// <summary>
        /// -1 makes the first Frame load the facts whenever the session's version differs from it.
        /// </summary>
        private int _factsVersion = -1;
        /// <summary>
        /// 64 entries, the same bound EnsureItemType and ItemPool use for item types.
        /// </summary>
        private DrawPool[] _itemPools = new DrawPool[64];
        private float[] _itemHeights = new float[64];
        /// <summary>
        /// Four floats per item: x and y of the tile corner at 0 and 1, item type at 2.
        /// </summary>
        private static float[] _items = new float[4096];
        private static float[] _transits = new float[256];
        private int _itemFallbackSlot; // the slot the immediate path packs with
        public int Order => 500;
        public string Stage => "belts";

        /// <summary>
        /// Reads only the last BeltItems message queued this frame. With no message, _items and
        /// _itemCount keep last frame's contents. The buffer grows to the next power of two, so
        /// 5000 floats allocate 8192, and a count of 4097 is cut to 4096 so no partial item is
        /// read.
        /// </summary>
        private void TakeMessages()
        {
            var q = GameEvents.BeltItems;
            int qc = q.Count;
            if (qc > 0)
            {
                ref var m = ref q[qc - 1];
                int fl = m.Count;
                if (_items.Length < fl)
                    _items = new float[Mathf.NextPowerOfTwo(fl)];
                for (int i = 0; i < fl; i++)
                    _items[i] = (float)m.Values[i];
                _itemCount = fl - fl % 4;
                _fill.SetMessage(_items, _itemCount);
                // a kind can first appear on belts this frame: its slot is needed
                // before the groups below are counted into it.
                for (int i = 0; i < _itemCount; i += 4)
                    EnsureItemType((int)_items[i + 2]);
            }

        }

        /// <summary>
        /// Registers each item type with the fill once, with its pool's slot and height; types
        /// outside 0..63 are ignored.
        /// </summary>
        private void EnsureItemType(int itemType)
        {
            if (itemType < 0 || itemType >= 64 || _fill.TypeKnown(itemType))
                return;
            var pool = ItemPool(itemType, out float height);
            _fill.SetType(itemType, _slots.SlotOf(pool), height);
        }

        /// <summary>
        /// Straight pieces (shape 0) get larger starting capacity than the other shapes. A missing
        /// map falls back to a size of 512.
        /// </summary>
        public void Init()
        {
            for (int t = 0; t < 2; t++)
                for (int s = 0; s < ShapeNames.Length; s++)
                {
                    _matrices[t, s] = new System.Collections.Generic.List<Matrix4x4>(s == 0 ? 2048 : 128);
                    _owners[t, s] = new System.Collections.Generic.List<Vector4>(s == 0 ? 2048 : 128);
                    _tints[t, s] = new System.Collections.Generic.List<float>(s == 0 ? 2048 : 128);
                }
            _mapSize = World.Map != null ? World.Map.Size : 512;
            // Claims the placeholder for every type below 58 that the simulation counts as a belt
            // tile.
            for (int t = 0; t < 58; t++)
                if (Perimeter.Sim.TypeTables.IsBeltTileType(t)) Placeholders.ClaimType(t);
            _itemFallback = PoolRegistry.Add(new DrawPool("Item-Fallback", StructureAssets.FloorTile, 0, StructureAssets.Kit, false, true, true));
            _pad = PoolRegistry.Add(new DrawPool("BeltBuildPad", StructureAssets.PadFrame, 0, StructureAssets.Kit, false, true, true));
            // The slot assignment survives a rebuild.
            _fill?.Dispose();
            _fill = new BeltFill(_mapSize);
            // ??= keeps an existing PoolSlots, so slot numbers handed out before a second Init
            // stay valid.
            _slots ??= new PoolSlots(null);
            _itemFallbackSlot = _slots.SlotOf(_itemFallback);
            _dirty = true;
        }

        public void Shutdown()
        {
            _belts.Clear(); _splitterCells.Clear(); _facts.Clear(); _sites.Clear();
            _factsVersion = -1;
            _splitters.Clear();
            _itemCount = _transitCount = 0;
            _fill?.Dispose(); _fill = null;
            _slots?.Dispose(); _slots = null;
            System.Array.Clear(_rigs, 0, _rigs.Length);
            System.Array.Clear(_itemPools, 0, _itemPools.Length);
        }

        /// <summary>
        /// Builds each tier and shape rig once and caches it. Tier 1 passes BandT2 into the catalog
        /// lookup, and also uses it as the fallback material.
        /// </summary>
        private ModelRig Rig(int tier, int shape)
        {
            var rig = _rigs[tier, shape];
            if (rig != null) return rig;
            // The catalog is the source of truth: the model's pool composition
            // rides every placed instance, so nothing here names a material.
            rig = ModelRigs.Get(StructureCatalogAdapter.VariantKey((int)StructureType.Belt, ShapeNames[shape]),
                tier == 1 ? StructureAssets.BandT2 : null);
            if (rig == null)
            {
                // No model: the procedural template stands in.
                var mesh = BeltMeshes.Build(FallbackShape(shape));
                var mat = tier == 1 ? StructureAssets.BandT2 : StructureAssets.Band;
                rig = ModelRigs.FromMesh("BeltFallback-" + ShapeNames[shape] + (tier == 1 ? "-T2" : ""), mesh,
                    new[] { StructureAssets.Kit, mat }, castShadows: true);
            }
            _rigs[tier, shape] = rig;
            return rig;
        }

        // BeltMeshShape -> AssetRegistry shape order (which adds inlet/outlet).
        private static BeltMeshShape FallbackShape(int shape) => shape switch
        {
            <= 6 => (BeltMeshShape)shape,
            7 => BeltMeshShape.Inlet,
            8 => BeltMeshShape.Outlet,
            _ => BeltMeshShape.Straight,
        };

        /// <summary>
        /// x fills the high 32 bits and y the low 32, with y cast to uint so a negative y does not
        /// overwrite x: Key(3, -1) gives 0x00000003FFFFFFFF. RebuildShapes unpacks with &gt;&gt; 32
        /// and (int)(uint).
        /// </summary>
        private static long Key(int x, int y) => ((long)x << 32) | (uint)y;

        public void Frame(float dt)
        {
            long prof = StructureTimings.Start();
            try
            {
            // Begin comes first, so everything below adds to this frame's fill.
            _fill.Begin();

            // Items are read before the groups are counted, so a kind seen for the first time
            // already has a slot.
            TakeMessages();
            TrackBelts();
            if (RulesSession.FactsVersion != _factsVersion)
            {
                _factsVersion = RulesSession.FactsVersion;
                _facts.Clear();
                // Keyed by cell id, so structures not yet built simply find no fact.
                // Shape is the simulation's answer to what the cell connects to.
                var given = RulesSession.BeltFacts;
                for (int i = 0; i < given.Count; i++) _facts[given[i].Id] = given[i];
                _dirty = true;
            }
            if (_dirty) RebuildShapes();

            // The band scrolls backwards, and dt is clamped to 0.1 so a long stall does not jump
            // it: offset 0.05 with dt 0.5 becomes -0.05, which wraps to 0.95.
            _bandOffset = Mathf.Repeat(_bandOffset - BandSpeed * Mathf.Clamp(dt, 0, 0.1f), 1f);
            StructureAssets.Band.SetFloat(BandOffsetId, _bandOffset);
            StructureAssets.BandT2.SetFloat(BandOffsetId, _bandOffset);

            // belt shapes: one segment per rig piece of every non-empty group
            for (int tier = 0; tier < 2; tier++)
                for (int s = 0; s < ShapeNames.Length; s++)
                {
                    int group = tier * 15 + s;
                    // Empty groups are skipped, so Rig never loads models for shapes that are not
                    // placed.
                    if (_fill.GroupCount(group) == 0) continue;
                    var pieces = Rig(tier, s).Pools;
                    for (int i = 0; i < pieces.Length; i++)
                        _fill.AddPieceSegment(group, _slots.SlotOf(pieces[i].Pool), pieces[i].LocalToModel);
                }

            // StepSplitters must come before QueueItems, which reads the _claimed set it fills.
            DrawSites(dt);
            StepSplitters(dt);
            QueueItems();

            }
            finally { StructureTimings.Stop(StructureTimings.Belts, prof); }
        }

        // ---- belt runs ---------------------------------------------------

        private void TrackBelts()
        {
            // A removed belt or splitter also drops its site ghost and forces a rebuild.
            var ever = WorldEvents.EntityRemoved;
            for (int i = 0; i < ever.Count; i++)
            { int id = ever[i].Id;
              if (_belts.Remove(id) || _splitterCells.Remove(id)) { _sites.Remove(id); _dirty = true; } }

            var items = World.Entities.Items;
            int n = World.Entities.Count;
            for (int i = 0; i < n; i++)
            {
                ref var a = ref items[i];
                if (a.Kind != EntityKind.Structure) continue;
                int type = a.Type;
                // Positions are rounded to the nearest cell; the stored cell, not the float
                // position, decides whether anything changed.
                int cx = Mathf.RoundToInt(a.X);
                int cy = Mathf.RoundToInt(a.Y);
                // Only a splitter's cell is tracked here; a new or moved splitter marks the decks
                // dirty.
                if (Perimeter.Sim.TypeTables.IsSplitterType(type))
                {
                    long k2 = Key(cx, cy);
                    if (!_splitterCells.TryGetValue(a.Id, out long prev) || prev != k2)
                    { _splitterCells[a.Id] = k2; _dirty = true; }
                    continue;
                }
                if (!Perimeter.Sim.TypeTables.IsBeltTileType(type)) continue;

                int rot = Perimeter.Sim.TypeTables.NormalizeRotSteps(a.Rot);
                bool site = StructureTypes.IsSite(a.State);
                // Any change in cell, rotation, site state, type or owner replaces the stored cell
                // and causes a rebuild.
                if (_belts.TryGetValue(a.Id, out var c) &&
                    c.X == cx && c.Y == cy && c.Rot == rot && c.Site == site &&
                    c.Type == type && c.OwnerSlot == a.OwnerSlot)
                {
                    // An unchanged site only raises its target; the displayed
                    // level eases toward it.
                    if (site && _sites.TryGetValue(a.Id, out var g))
                    {
                        // Amount is read as a percentage: 45 gives a target of 0.45. The target
                        // only rises, so a lower reading never shrinks the ghost.
                        float t = Mathf.Clamp01(a.Amount / 100f);
                        if (t > g.Target) g.Target = t;
                    }
                    continue;
                }
                // Reached by new belts and changed ones alike.
                _belts[a.Id] = new BeltCell { Type = type, X = cx, Y = cy, Rot = rot, Site = site, OwnerSlot = a.OwnerSlot };
                if (site)
                {
                    if (!_sites.TryGetValue(a.Id, out var g)) _sites[a.Id] = g = new SiteGhost();
                    g.Target = Mathf.Max(g.Target, Mathf.Clamp01(a.Amount / 100f));
                }
                else _sites.Remove(a.Id);
                _dirty = true;
            }
        }

        /// <summary>
        /// Clears and refills every group, deck and site list from _belts, _splitterCells and
        /// _facts.
        /// </summary>
        private void RebuildShapes()
        {
            _dirty = false;
            for (int t = 0; t < 2; t++)
                for (int s = 0; s < ShapeNames.Length; s++)
                { _matrices[t, s].Clear(); _owners[t, s].Clear(); _tints[t, s].Clear(); }
            // Decks are set for splitter cells and for every belt cell, sites included, so items
            // can be placed on any of them.
            _fill.ClearDecks();
            _siteIds.Clear(); _siteMatrices.Clear(); _sitePads.Clear();
            _siteOwners.Clear(); _siteBaseY.Clear(); _siteTier.Clear();
            foreach (var kv in _splitterCells)
            {
                // Undoes Key: high 32 bits are x, low 32 bits are y.
                int sx = (int)(kv.Value >> 32), sy = (int)(uint)kv.Value;
                RunPlane.Fit(sx, sy, out float sBase, out float sdx, out float sdz);
                _fill.SetDeck(sx, sy, sBase, sdx, sdz);
            }
            foreach (var kv in _belts)
            {
                var b = kv.Value;
                RunPlane.Fit(b.X, b.Y, out float broot, out float dydx, out float dydz);
                _fill.SetDeck(b.X, b.Y, broot, dydx, dydz);
                int tier = b.Type == (int)StructureType.BeltT2 ? 1 : 0;
                var owner = (Vector4)World.OwnerColor(b.OwnerSlot).linear;
                // Sites go only into the site lists, so no finished piece is drawn for them.
                if (b.Site)
                {
                    _siteIds.Add(kv.Key);
                    _siteMatrices.Add(RunPlane.PieceMatrix(b.X, b.Y, b.Rot, broot, dydx, dydz));
                    _sitePads.Add(PadMatrix(b.X, b.Y, broot, dydx, dydz));
                    _siteOwners.Add(owner); _siteBaseY.Add(broot); _siteTier.Add(tier);
                    continue;
                }
                int shape = 0, rot = b.Rot;
                bool unpaired = false;
                // A fact gives the shape and rotation; without one the cell draws as straight with
                // the entity's own rotation.
                if (_facts.TryGetValue(kv.Key, out var fact))
                { shape = (int)fact.Shape; rot = fact.Steps; unpaired = fact.Unpaired; }
                // Out-of-range shapes fall back to straight.
                if (shape < 0 || shape >= ShapeNames.Length) shape = 0;
                // Dive and rise tiles register a mouth. The fourth argument is false only when the
                // drawn shape is dive (9) or rise (10) in ShapeNames order.
                if (b.Type == (int)StructureType.BeltDive || b.Type == (int)StructureType.BeltRise)
                    _fill.SetMouth(b.X, b.Y, b.Type == (int)StructureType.BeltDive, shape != 9 && shape != 10, b.Rot);
                _matrices[tier, shape].Add(RunPlane.PieceMatrix(b.X, b.Y, rot, broot, dydx, dydz));
                _owners[tier, shape].Add(owner);
                // Pieces whose fact is unpaired get UnpairedTint in their tint entry; all others
                // get 0.
                _tints[tier, shape].Add(unpaired ? UnpairedTint : 0f);
            }
            // Piece segments are cleared here because Frame adds them again each frame for the
            // non-empty groups.
            _fill.ClearPieces();
            for (int t = 0; t < 2; t++)
                for (int s = 0; s < ShapeNames.Length; s++)
                    _fill.AddGroup(t * 15 + s, _matrices[t, s], _owners[t, s], _tints[t, s]);
        }

        // Just above the run plane, so coplanar prefabs never Z-fight.
        private static Matrix4x4 PadMatrix(int x, int y, float planeY, float dydx, float dydz)
            => RunPlane.PieceMatrix(x, y, 0, planeY, dydx, dydz, PadEpsilon);

        private const float PadEpsilon = 0.03f;
        /// <summary>
        /// The value written into the tint entry of unpaired pieces.
        /// </summary>
        private const float UnpairedTint = 1.6728112e+07f;

        // ---- build sites (unfinished holds) ------------------------------

        private sealed class SiteGhost { public float Progress, Target; }

        /// <summary>
        /// Copy of an entity's belt-related fields; TrackBelts compares against it to detect
        /// changes.
        /// </summary>
        private struct BeltCell { public int Type, X, Y, Rot; public bool Site; public int OwnerSlot; }

        /// <summary>
        /// Walks the site list from the last rebuild; ids no longer in _sites are skipped. Progress
        /// eases toward the target: gap 0.5 at dt 0.1 leaves 0.5 * exp(-0.4) ≈ 0.335, so progress
        /// becomes target - 0.335. It never passes the target.
        /// </summary>
        private void DrawSites(float dt)
        {
            for (int i = 0; i < _siteIds.Count; i++)
            {
                if (!_sites.TryGetValue(_siteIds[i], out var g)) continue;
                float d = g.Target - g.Progress;
                if (d > 0f)
                    g.Progress = d <= BuildProgressSnap ? g.Target
                        : g.Target - d * Mathf.Exp(-BuildProgressRate * dt);
                // Every site draws the straight rig of its tier, whatever shape it will become.
                var set = Rig(_siteTier[i], 0);
                // Packs progress, the plane's base height and the rig's height into one vector for
                // the ghost pool.
                var extra = new Vector4(g.Progress, _siteBaseY[i], set.Height, 0f);
                var pieces = set.Pools;
                for (int p = 0; p < pieces.Length; p++)
                {
                    var ghost = pieces[p].Pool.Ghost;
                    // Pieces whose pool has no ghost pool draw nothing for a site.
                    if (ghost == null) continue;
                    var m = _siteMatrices[i] * pieces[p].LocalToModel;
                    var owner = _siteOwners[i];
                    ghost.Add(in m, in owner, in extra);
                }
                // The build pad sits under the frame.
                var bm = _sitePads[i];
                var one = new Vector4(1f, 1f, 1f, 1f);
                var p0 = new Vector4(0f, 0f, 1f, 0f);
                // The pad is drawn with a white colour and a fixed parameter vector, one per site.
                _pad.Add(in bm, in one, in p0);
            }
        }

        // ---- transport ---------------------------------------------------

        // The draw pool and height for an item type, cached; unknown types
        // fall back to the plain tile.
        private DrawPool ItemPool(int itemType, out float height)
        {
            // Out-of-range types get the fallback pool with height 0.3. Other types are looked up
            // once in the catalog; a missing item or model falls back too, with the height from
            // the model lookup or 0.3.
            height = 0.3f;
            if (itemType < 0 || itemType >= _itemPools.Length) return _itemFallback;
            var pool = _itemPools[itemType];
            if (pool != null) { height = _itemHeights[itemType]; return pool; }
            var item = Catalog.Item(itemType);
            float charged = 0.3f;
            pool = item != null && ModelRigs.ItemPool(item.model, out charged) is { } p ? p : null;
            pool ??= _itemFallback;
            _itemHeights[itemType] = charged;
            _itemPools[itemType] = pool;
            height = _itemHeights[itemType];
            return pool;
        }

        // ---- splitters ---------------------------------------------------

        private sealed class Pile { public int ItemType; public int Count;
            public float X, Y; }
        /// <summary>
        /// A crate path in two straight legs, From to Via (the splitter's centre) and Via to To
        /// (the neighbouring cell's centre). LegA and LegB are their lengths, and Lane is the unit
        /// exit direction.
        /// </summary>
        private sealed class Exit { public int ItemType; public int Count;
            public float FromX, FromY, ViaX, ViaY, ToX, ToY, LaneX, LaneY;
            public float LegA, LegB;
            public float Travelled;
            public float X, Y;
        }
        /// <summary>
        /// Client-only state per splitter: held piles in queue order and the exits still
        /// travelling.
        /// </summary>
        private sealed class SplitterVisual
        {
            public int X, Y, Rot, Stack;
            public readonly System.Collections.Generic.List<Pile> Held = new(4);
            public readonly System.Collections.Generic.List<Exit> Exits = new(4);
        }

        /// <summary>
        /// Each transit message in the queue is parsed in turn into the same visuals, so later
        /// records update what earlier ones set.
        /// </summary>
        private void StepSplitters(float dt)
        {
            for (int b = 0; b < GameEvents.SplitterTransits.Count; b++)
            {
                ref var tr = ref GameEvents.SplitterTransits[b];
                int fl = tr.Count;
                if (_transits.Length < fl)
                    _transits = new float[Mathf.NextPowerOfTwo(fl)];
                for (int i = 0; i < fl; i++) _transits[i] = (float)tr.Values[i];
                _transitCount = fl;
                ReadTransits();
            }

            if (_splitters.Count == 0) return;
            // One ease factor for all held piles this frame; a negative dt counts as zero.
            float ease = Mathf.Min(1f, HeldEasePerSecond * Mathf.Max(dt, 0f));
            foreach (var v in _splitters.Values)
            {
                for (int s = 0; s < v.Exits.Count; s++)
                {
                    var e = v.Exits[s];
                    e.Travelled += CrossingSpeed * Mathf.Max(dt, 0f);
                    CrossingPoint(e, out e.X, out e.Y);
                }
                for (int h = 0; h < v.Held.Count; h++)
                {
                    var p = v.Held[h];
                    // Piles move toward their queue slot rather than jumping, so a change of order
                    // slides them.
                    RestOf(v, h, v.Held.Count, out float rx, out float ry);
                    p.X += (rx - p.X) * ease; p.Y += (ry - p.Y) * ease;
                }
            }

            // An exit crate claims the nearest matching belt item ahead of it on
            // its lane; once it has caught up with that item, it retires.
            _claimed.Clear();
            // Exits are walked from the end backwards so RemoveAt does not skip the next exit.
            int itemCount = _itemCount / 4;
            var items = _items;
            foreach (var v in _splitters.Values)
                for (int s = v.Exits.Count - 1; s >= 0; s--)
                {
                    var e = v.Exits[s];
                    // The crate's distance along the lane, measured from Via.
                    float travel = (e.X - e.ViaX) * e.LaneX + (e.Y - e.ViaY) * e.LaneY;
                    int best = -1;
                    float bestForward = float.PositiveInfinity;
                    for (int j = 0; j < itemCount; j++)
                    {
                        if (_claimed.Contains(j) || (int)items[j * 4 + 2] != e.ItemType) continue;
                        // Items store their tile corner; adding 0.5 moves the point to the tile's
                        // centre, matching Via.
                        float dx = items[j * 4] + 0.5f - e.ViaX, dy = items[j * 4 + 1] + 0.5f - e.ViaY;
                        float forward = dx * e.LaneX + dy * e.LaneY;
                        // (-LaneY, LaneX) is the lane's perpendicular, so this is the sideways
                        // distance. Items behind Via, or more than HandoffTiles behind the crate,
                        // are skipped.
                        if (Mathf.Abs(dx * -e.LaneY + dy * e.LaneX) > LaneHalfWidth
                            || forward <= 0f || forward < travel - HandoffTiles) continue;
                        if (forward < bestForward) { bestForward = forward; best = j; }
                    }
                    if (best >= 0)
                    {
                        // With travel 0.6, an item at forward 0.7 is 0.1 ahead, within the 0.15
                        // window, so the exit retires and the belt item shows alone. An item at
                        // 1.2 is claimed instead: the fill hides it and no other exit can match it
                        // this frame.
                        if (bestForward - travel <= HandoffTiles) v.Exits.RemoveAt(s);
                        else _claimed.Add(best);
                    }
                    else if (e.Travelled >= e.LegA + e.LegB)
                        v.Exits.RemoveAt(s);
                }

            // Idle splitters carry no work: without this the dictionary only grows
            // as structures come and go.
            _drop.Clear();
            // Splitters with no held piles and no exits are removed, so the dictionary does not
            // keep growing as structures come and go.
            foreach (var kv in _splitters)
                if (kv.Value.Held.Count == 0 && kv.Value.Exits.Count == 0) _drop.Add(kv.Key);
            for (int i = 0; i < _drop.Count; i++) _splitters.Remove(_drop[i]);
        }

        // One record per splitter: [id][x][y][rot][stack][count], count held
        // item types, [exits], then exits x [itemType][rot][count].
        private void ReadTransits()
        {
            // A record whose counts run past the end of the buffer stops the parse; records before
            // it stay applied.
            _present.Clear();
            float[] f = _transits; int n = _transitCount;
            int i = 0;
            while (i + 6 <= n)
            {
                int id = (int)f[i], x = (int)f[i + 1], y = (int)f[i + 2], rot = (int)f[i + 3];
                // A stack below 1 is raised to 1, so every run holds at least one item.
                int stack = Mathf.Max(1, (int)f[i + 4]), count = (int)f[i + 5];
                i += 6;
                if (i + count + 1 > n) break;
                int heldStart = i; i += count;
                int nExits = (int)f[i]; i++;
                if (i + nExits * 3 > n) break;
                int exitStart = i; i += nExits * 3;

                SplitterVisual v;
                if (!_splitters.TryGetValue(id, out v)) { v = new SplitterVisual(); _splitters[id] = v; }
                // Rotation is wrapped into 0..3, so -1 becomes 3.
                v.X = x; v.Y = y; v.Rot = ((rot % 4) + 4) % 4; v.Stack = stack;
                _present.Add(id);

                // Runs of one type, at most `stack` long, become piles: a pile
                // already held keeps its place, a new one starts at the mouth.
                _leftovers.Clear();
                // Leftovers start as all piles held last time; each run takes the first pile of
                // its type out of the list.
                _leftovers.AddRange(v.Held);
                _next.Clear();
                _vacated.Clear();
                int h = 0;
                while (h < count)
                {
                    int t = (int)f[heldStart + h];
                    int run = 0;
                    // Consecutive equal types form runs of at most stack items: with stack 2, held
                    // types 5,5,5,7 give runs 5x2, 5x1 and 7x1. The second run of 5 finds no pile
                    // of 5 left unless two were held, so it starts at the mouth.
                    for (; h < count && (int)f[heldStart + h] == t && run < stack; run++, h++) { }
                    int hit = -1;
                    for (int k = 0; k < _leftovers.Count; k++)
                        if (_leftovers[k].ItemType == t) { hit = k; break; }
                    if (hit >= 0)
                    {
                        var p = _leftovers[hit];
                        _leftovers.RemoveAt(hit);
                        // A pile that shrank leaves its old spot as a zero-count vacated pile, so
                        // an exit of that type can start where the items left.
                        if (run < p.Count) _vacated.Add(new Pile { ItemType = p.ItemType, Count = 0, X = p.X, Y = p.Y });
                        p.Count = run;
                        _next.Add(p);
                    }
                    else
                    {
                        IntakeMouth(v, out float mx, out float my);
                        _next.Add(new Pile { ItemType = t, Count = run, X = mx, Y = my });
                    }
                }
                // Piles no run matched are gone now, and count as vacated for the exits below.
                _vacated.AddRange(_leftovers);
                v.Held.Clear();
                v.Held.AddRange(_next);

                for (int e = 0; e < nExits; e++)
                {
                    int t = (int)f[exitStart + e * 3];
                    int headRot = ((((int)f[exitStart + e * 3 + 1]) % 4) + 4) % 4;
                    // Rotation is wrapped into 0..3 and the crate count is raised to at least 1.
                    int c = Mathf.Max(1, (int)f[exitStart + e * 3 + 2]);
                    // An exit leaves from the pile it vacated, else from the mouth.
                    int reused = -1;
                    for (int k = 0; k < _vacated.Count; k++)
                        if (_vacated[k].ItemType == t) { reused = k; break; }
                    // The mouth is the default start; a vacated pile of the same type replaces it
                    // and is used up.
                    IntakeMouth(v, out float fromX, out float fromY);
                    if (reused >= 0)
                    {
                        fromX = _vacated[reused].X; fromY = _vacated[reused].Y;
                        _vacated.RemoveAt(reused);
                    }
                    float viaX = v.X + 0.5f, viaY = v.Y + 0.5f;
                    // The target is the centre of the neighbouring cell the exit faces: a splitter
                    // at (4, 7) with rotation 0 gives Via (4.5, 7.5), To (5.5, 7.5) and LegB 1.
                    float toX = v.X + DirX[headRot] + 0.5f, toY = v.Y + DirY[headRot] + 0.5f;
                    v.Exits.Add(new Exit { ItemType = t, Count = c, FromX = fromX, FromY = fromY,
                        ViaX = viaX, ViaY = viaY, ToX = toX, ToY = toY,
                        LaneX = DirX[headRot], LaneY = DirY[headRot],
                        LegA = Mathf.Sqrt((viaX - fromX) * (viaX - fromX) + (viaY - fromY) * (viaY - fromY)),
                        LegB = Mathf.Sqrt((toX - viaX) * (toX - viaX) + (toY - viaY) * (toY - viaY)),
                        X = fromX, Y = fromY });
                }
            }

            // Splitters missing from this message lose their held piles but keep their exits, and
            // StepSplitters drops them once those exits retire.
            foreach (var kv in _splitters)
                if (!_present.Contains(kv.Key)) kv.Value.Held.Clear();
        }

        private static void IntakeMouth(SplitterVisual v, out float ox, out float oy)
        {
            BeltItemMath.SplitterMouth(v.X, v.Y, v.Rot, out ox, out oy);
        }

        // Where held pile `slot` of `slots` stands: lined up from the centre
        // against the flow, never further than HeldSpanTiles.
        private static void RestOf(SplitterVisual v, int slot, int slots, out float ox, out float oy)
        {
            // Slots run against the flow from the centre. Spacing is 0.32 until the queue would
            // pass 0.5 tiles: three piles get a step of min(0.32, 0.25) = 0.25, so at rotation 0
            // on cell (2, 2) slot 2 stands at x = 2.0.
            float step = slots > 1 ? Mathf.Min(HeldSpacing, HeldSpanTiles / (slots - 1)) : 0f;
            ox = v.X + 0.5f - DirX[v.Rot] * slot * step;
            oy = v.Y + 0.5f - DirY[v.Rot] * slot * step;
        }

        // Where an exit's crate stands after `Travelled` tiles along its legs.
        private static void CrossingPoint(Exit e, out float x, out float y)
        {
            // BeltItemMath works out the point from the legs, the lane and the distance travelled.
            BeltItemMath.CrossingPoint(e.FromX, e.FromY, e.ViaX, e.ViaY, e.ToX, e.ToY,
                e.LaneX, e.LaneY, e.Travelled, out x, out y);
        }

        // ---- item queueing -----------------------------------------------

        private void QueueItems()
        {
            // belt items an exit crate stands in for
            foreach (int j in _claimed) _fill.Claim(j);
            // Held piles are queued with a count of at least 1; exits use their own count, already
            // at least 1.
            foreach (var other in _splitters.Values)
            {
                for (int k = 0; k < other.Held.Count; k++)
                {
                    var it = other.Held[k];
                    EnsureItemType(it.ItemType);
                    _fill.AddCrate(it.X, it.Y, it.ItemType, Mathf.Max(1, it.Count));
                }
                for (int k = 0; k < other.Exits.Count; k++)
                {
                    var it = other.Exits[k];
                    EnsureItemType(it.ItemType);
                    _fill.AddCrate(it.X, it.Y, it.ItemType, it.Count);
                }
            }
            // Without a camera, null planes are passed and nothing is culled.
            var cam = World.Camera;
            // No camera yet: nothing is culled.
            if (cam != null) GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            // Schedules the fill for this frame with the slot table, the culling planes, the
            // fallback slot and the ground sampler.
            _fill.Schedule(_slots, cam != null ? _planes : null, _itemFallbackSlot, _ground, null);
        }

        /// <summary>
        /// Stored once in a field, so no new delegate is created for the method group each frame.
        /// </summary>
        private readonly System.Func<float, float, float> _ground = RunPlane.GroundAtWorld;
    }
}
