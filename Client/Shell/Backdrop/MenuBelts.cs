/*
 * Lays conveyor-belt routes between cell rectangles near the base and animates them. Lay runs
 * Search, a cheapest-first search over cell-and-heading states inside a square window around hq,
 * then records the route cells in the shared taken set so later routes avoid them, and stores a
 * straight or corner piece with its placement matrix for each cell. Frame scrolls the shared band
 * material and submits every piece and the moving items to an InstanceBatcher; Reground rebuilds
 * the piece matrices after the field's heights change. Piece models are cached per shape as copies
 * whose band pool goes through the twin function.
 */
using System.Collections.Generic;
using UnityEngine;
using Environ = Perimeter.Client.Environment;
using Structures = Perimeter.Client.Structures;

namespace Perimeter.Client.Shell.Backdrop
{
    /// <summary>
    /// The building chain the menu fleet runs: fixed pieces at cell heights,
    /// the scrolling band, and the transporters themselves as instances riding
    /// the band. Routes come from a cost search: cheapest path by turns-and-moves,
    /// and a route may not cross another run's cell or unbuildable terrain.
    /// </summary>
    sealed class MenuBelts
    {
        /// <summary>
        /// Half-size of the search window: 24 × 2 + 1 = 49 cells a side centred on hq, with four
        /// headings each, for 9,604 states.
        /// </summary>
        const int SearchBox = 24;
        /// <summary>
        /// A turn costs three extra moves, so a route with one fewer turn wins even if it is up to
        /// three cells longer.
        /// </summary>
        const int TurnCost = 3;
        /// <summary>
        /// Gap in cells between items riding a route.
        /// </summary>
        const float ItemSpacing = 0.64f;
        /// <summary>
        /// Height added above the cell surface for both pieces and items.
        /// </summary>
        const float SurfaceLift = 0.02f;

        readonly MapInfo map;
        readonly Environ.TerrainField field;
        /// <summary>
        /// Shared set of cell indices (y * Size + x) that Lay adds to and Free refuses.
        /// </summary>
        readonly HashSet<int> taken;
        /// <summary>
        /// Produces a copy of a pool drawn with the given material; WithBand uses it for band
        /// pools.
        /// </summary>
        readonly System.Func<ModelPool, Material, ModelPool> twin;
        /// <summary>
        /// Cache keyed by shape name; a null entry records that no model was found.
        /// </summary>
        readonly Dictionary<string, ModelEntry> pieceModels = new Dictionary<string, ModelEntry>();

        /// <summary>
        /// Kept in [0, 1) by Mathf.Repeat.
        /// </summary>
        float bandOffset;
        float time;
        readonly List<Run> runs = new List<Run>();

        /// <summary>
        /// Cells and Rots hold one entry per route cell. Pieces, Models, PieceCells and PieceYaws
        /// hold one per placed piece, and PieceCells maps each piece back to its cell index because
        /// cells without a model get no piece.
        /// </summary>
        sealed class Run
        {
            public ModelEntry Item;
            public readonly List<Vector2Int> Cells = new List<Vector2Int>();
            public readonly List<int> Rots = new List<int>();
            public readonly List<Matrix4x4> Pieces = new List<Matrix4x4>();
            public readonly List<ModelEntry> Models = new List<ModelEntry>();
            public readonly List<int> PieceCells = new List<int>();
            public readonly List<int> PieceYaws = new List<int>();
        }

        public MenuBelts(MapInfo map, Environ.TerrainField field, HashSet<int> taken,
            System.Func<ModelPool, Material, ModelPool> twin)
        {
            this.map = map;
            this.field = field;
            this.taken = taken;
            this.twin = twin;
        }

        public int Count { get { return runs.Count; } }

        /// <summary>
        /// Headings 0 to 3 step +x, +y, -x and -y; the opposite of r is (r + 2) % 4.
        /// </summary>
        static readonly int[] DirX = { 1, 0, -1, 0 };
        static readonly int[] DirY = { 0, 1, 0, -1 };

        /// <summary>Lays one route and reports its cells taken for the runs after it.</summary>
        public bool Lay(CellRect from, CellRect to, Vector2Int hq, int itemType)
        {
            // A missing route, or one of a single cell, lays nothing and marks nothing taken.
            List<Vector2Int> route = Search(from, to, hq);
            if (route == null || route.Count < 2) return false;
            Run run = new Run();
            for (int i = 0; i < route.Count; i++)
            {
                run.Cells.Add(route[i]);
                // Each cell faces its next cell; the last cell faces the neighbour that lies
                // inside the target rectangle.
                int rot = i + 1 < route.Count
                    ? RotOf(route[i + 1] - route[i])
                    : RotInto(route[i], to);
                run.Rots.Add(rot);
                taken.Add(route[i].y * map.Size + route[i].x);
            }
            for (int i = 0; i < run.Cells.Count; i++)
            {
                string shape = "straight";
                int yaw = run.Rots[i];
                if (i > 0)
                {
                    int previous = run.Rots[i - 1];
                    // The heading change normalised to 0 to 3. Going from 3 to 0 gives ((0 - 3) %
                    // 4 + 4) % 4 = 1, a corner. A turn of 2 cannot occur because the search
                    // forbids reversing. Corner pieces take the incoming heading as their yaw.
                    int turn = ((run.Rots[i] - previous) % 4 + 4) % 4;
                    if (turn == 1) { shape = "corner"; yaw = previous; }
                    else if (turn == 3) { shape = "cornerReverse"; yaw = previous; }
                }
                ModelEntry entry = PieceModel(shape);
                // A shape without a model leaves that cell without a piece, but items still ride
                // across it.
                if (entry == null) continue;
                run.Models.Add(entry);
                run.PieceCells.Add(i);
                run.PieceYaws.Add(yaw);
                run.Pieces.Add(PieceRoot(run.Cells[i], yaw));
            }
            ItemInfo item = Catalog.Item(itemType);
            // Without a known item type that has a model, Item stays null and the run draws only
            // its pieces.
            run.Item = item != null && !string.IsNullOrEmpty(item.model)
                ? ModelLibrary.Get(item.model) : null;
            runs.Add(run);
            return true;
        }

        /// <summary>
        /// Lifts each piece onto its cell's surface again once the field's heights
        /// have changed.
        /// </summary>
        public void Reground()
        {
            // Matrices are rebuilt from the current field heights through the PieceCells mapping.
            foreach (Run run in runs)
                for (int i = 0; i < run.Pieces.Count; i++)
                    run.Pieces[i] = PieceRoot(run.Cells[run.PieceCells[i]], run.PieceYaws[i]);
        }

        Matrix4x4 PieceRoot(Vector2Int cell, int yawRot)
        {
            float h = field.CellHeight(cell.x, cell.y) + SurfaceLift;
            return Matrix4x4.TRS(Coords.ToUnity(cell.x, cell.y, h),
                Coords.RotToUnity(yawRot), Vector3.one);
        }

        /// <summary>Scrolls the band and submits every piece and riding item.</summary>
        public void Frame(float dt, InstanceBatcher batcher)
        {
            time += dt;
            // The offset falls by dt and wraps, so 0.1 - 0.25 becomes 0.85, giving one full scroll
            // per second.
            bandOffset = Mathf.Repeat(bandOffset - dt, 1f);
            // Band is a single shared material, so every run's band scrolls in step.
            Structures.StructureAssets.Band.SetFloat("_BandOffset", bandOffset);
            Vector4 lit = new Vector4(1f, 1f, 1f, 1f);
            Vector4 pip = new Vector4(0f, 0f, 1f, 0f);
            const float PipFrequency = 1f;
            float phase = time * PipFrequency;
            foreach (Run run in runs)
            {
                for (int i = 0; i < run.Pieces.Count; i++)
                    batcher.AddModel(run.Models[i], run.Pieces[i], lit, InstanceBatcher.DefaultState);
                if (run.Item == null) continue;
                float length = run.Cells.Count;
                // Items are spaced evenly along the route and ride the cell's surface.
                for (float s = Mathf.Repeat(phase, ItemSpacing); s < length; s += ItemSpacing)
                {
                    batcher.AddModel(run.Item, Matrix4x4.Translate(ItemAt(run, s)), lit, pip);
                }
            }
        }

        /// <summary>The cell centre <paramref name="s"/> cells along the route, with the
        /// half cell at each end spent stepping on and off.</summary>
        Vector3 ItemAt(Run run, float s)
        {
            // s runs from 0 to the cell count. Below 0.5, the item is still stepping onto cell 0
            // along its heading, so s = 0.2 sits 0.3 cells behind that centre. At or beyond n -
            // 0.5, it steps off past the last centre.
            int n = run.Cells.Count;
            Vector2 centre;
            int cell;
            if (s < 0.5f)
            {
                cell = 0;
                centre = Centre(run.Cells[0]) + Dir(run.Rots[0]) * (s - 0.5f);
            }
            else if (s >= n - 0.5f)
            {
                cell = n - 1;
                centre = Centre(run.Cells[n - 1]) + Dir(run.Rots[n - 1]) * (s - (n - 0.5f));
            }
            else
            {
                // Between centres, s = 2.3 gives from = 1 and across = 0.8, interpolating from
                // cell 1 to cell 2.
                int from = Mathf.FloorToInt(s - 0.5f);
                float across = s - 0.5f - from;
                // Height comes from whichever cell is nearer, so an item's height switches halfway
                // between centres.
                cell = across < 0.5f ? from : from + 1;
                centre = Vector2.Lerp(Centre(run.Cells[from]), Centre(run.Cells[from + 1]), across);
            }
            Vector2Int c = run.Cells[cell];
            float h = field.CellHeight(c.x, c.y) + SurfaceLift + 0.086f; // band top + its lift
            return Coords.WorldToUnity(centre.x, h, centre.y);
        }

        static Vector2 Centre(Vector2Int c) { return new Vector2(c.x + 0.5f, c.y + 0.5f); }
        static Vector2 Dir(int rot) { return new Vector2(DirX[rot], DirY[rot]); }

        static int RotOf(Vector2Int step)
        {
            for (int r = 0; r < 4; r++)
                if (DirX[r] == step.x && DirY[r] == step.y) return r;
            // A step that is not a unit move falls back to heading 0.
            return 0;
        }

        static int RotInto(Vector2Int cell, CellRect to)
        {
            for (int r = 0; r < 4; r++)
            {
                Vector2Int next = new Vector2Int(cell.x + DirX[r], cell.y + DirY[r]);
                if (Inside(to, next)) return r;
            }
            // Falls back to heading 0 when no neighbour lies inside the rectangle.
            return 0;
        }

        static bool Inside(CellRect r, Vector2Int c)
        {
            return c.x >= r.MinX && c.x <= r.MaxX && c.y >= r.MinY && c.y <= r.MaxY;
        }

        ModelEntry PieceModel(string shape)
        {
            ModelEntry cached;
            // A cached null is returned as well, so a failed lookup is not repeated.
            if (pieceModels.TryGetValue(shape, out cached)) return cached;
            TypeInfo type = Catalog.Get((int)Perimeter.Sim.StructureType.Belt);
            // The shape's variant key is tried first, then the type's plain model; with neither,
            // the shape has no model.
            string key = type != null ? type.Variant(shape) : "";
            if (string.IsNullOrEmpty(key) && type != null) key = type.model;
            ModelEntry plain = string.IsNullOrEmpty(key) ? null : ModelLibrary.Get(key);
            ModelEntry entry = plain != null ? WithBand(plain) : null;
            pieceModels[shape] = entry;
            return entry;
        }

        /// <summary>
        /// The asset's own model with its Transparent pool twinned onto
        /// StructureBand; the source model is left alone.
        /// </summary>
        ModelEntry WithBand(ModelEntry source)
        {
            // Pools whose kind is Band are twinned onto the band material; all others are shared
            // by reference with the source.
            ModelPool[] pools = new ModelPool[source.pools.Length];
            for (int i = 0; i < pools.Length; i++)
            {
                ModelPool pool = source.pools[i];
                pools[i] = pool.kind == PoolKind.Band
                    ? twin(pool, Structures.StructureAssets.Band) : pool;
            }
            return new ModelEntry
            {
                key = source.key,
                family = source.family,
                kind = source.kind,
                bounds = source.bounds,
                height = source.height,
                footprint = source.footprint,
                triangles = source.triangles,
                pools = pools,
                parts = source.parts,
                anchors = source.anchors,
                rig = source.rig,
            };
        }

        /// <summary>
        /// The route search: a state is the cell last entered and the heading, a
        /// turn adds TurnCost, the finish is the cheapest state touching the target
        /// rectangle, and no entered cell may hold a route. Only buildable land is
        /// free: water, other ground classes and the map rim are not.
        /// </summary>
        List<Vector2Int> Search(CellRect from, CellRect to, Vector2Int hq)
        {
            // Bottom-left corner of the window; State and Trace work in coordinates relative to
            // it.
            int x0 = hq.x - SearchBox;
            int y0 = hq.y - SearchBox;
            int side = SearchBox * 2 + 1;
            int states = side * side * 4;
            int[] cost = new int[states];
            int[] back = new int[states];
            // int.MaxValue marks an unreached state, and back = -1 marks a start, which ends
            // Trace.
            for (int i = 0; i < states; i++) { cost[i] = int.MaxValue; back[i] = -1; }
            // A SortedSet of (cost, state) serves as the priority queue; ties break on state
            // index, and entries are removed to lower a state's cost.
            SortedSet<(int, int)> queue = new SortedSet<(int, int)>();
            // Every free cell beside the source rectangle starts at cost 0 in all four headings,
            // so the first move never pays a turn.
            foreach (Vector2Int c in Beside(from))
            {
                if (!Free(c, x0, y0, side)) continue;
                for (int r = 0; r < 4; r++)
                {
                    int s = State(c, r, x0, y0, side);
                    cost[s] = 0;
                    queue.Add((0, s));
                }
            }
            while (queue.Count > 0)
            {
                (int amount, int s) = queue.Min;
                queue.Remove((amount, s));
                // Skips an entry whose state has since been given a lower cost.
                if (amount > cost[s]) continue;
                // The low two bits hold the heading and the rest hold the cell's window index.
                int rot = s & 3;
                int cellIndex = s >> 2;
                Vector2Int cell = new Vector2Int(x0 + cellIndex % side, y0 + cellIndex / side);
                // Costs leave the queue in non-decreasing order, so the first state touching the
                // target ends a cheapest route.
                if (Touches(to, cell)) return Trace(s, back, x0, y0, side);
                for (int r = 0; r < 4; r++)
                {
                    if (r == (rot + 2) % 4) continue; // no u-turn in place
                    Vector2Int next = new Vector2Int(cell.x + DirX[r], cell.y + DirY[r]);
                    if (!Free(next, x0, y0, side)) continue;
                    int ns = State(next, r, x0, y0, side);
                    // A straight move costs 1 and a turning move costs 4.
                    int c2 = amount + 1 + (r == rot ? 0 : TurnCost);
                    if (c2 >= cost[ns]) continue;
                    // The older, dearer entry is removed before the cheaper one is added.
                    if (cost[ns] != int.MaxValue) queue.Remove((cost[ns], ns));
                    cost[ns] = c2;
                    back[ns] = s;
                    queue.Add((c2, ns));
                }
            }
            // Null when the queue empties without touching the target.
            return null;
        }

        static List<Vector2Int> Trace(int s, int[] back, int x0, int y0, int side)
        {
            List<Vector2Int> route = new List<Vector2Int>();
            // Follows back links from the finish to a start, then reverses them into route order.
            for (int c = s; c >= 0; c = back[c])
            {
                int cellIndex = c >> 2;
                route.Add(new Vector2Int(x0 + cellIndex % side, y0 + cellIndex / side));
            }
            route.Reverse();
            return route;
        }

        static int State(Vector2Int c, int r, int x0, int y0, int side)
        {
            // << binds tighter than |. With side 49, the relative cell (3, 2) at heading 1 gives
            // (2 × 49 + 3) × 4 + 1 = 405.
            return ((c.y - y0) * side + (c.x - x0)) << 2 | r;
        }

        /// <summary>
        /// The four edge-adjacent strips around the rectangle; diagonal corner cells and the
        /// rectangle itself are left out.
        /// </summary>
        static IEnumerable<Vector2Int> Beside(CellRect r)
        {
            for (int x = r.MinX; x <= r.MaxX; x++)
            {
                yield return new Vector2Int(x, r.MinY - 1);
                yield return new Vector2Int(x, r.MaxY + 1);
            }
            for (int y = r.MinY; y <= r.MaxY; y++)
            {
                yield return new Vector2Int(r.MinX - 1, y);
                yield return new Vector2Int(r.MaxX + 1, y);
            }
        }

        /// <summary>
        /// True for the same ring that Beside yields: cells next to an edge, but not diagonal to a
        /// corner.
        /// </summary>
        static bool Touches(CellRect r, Vector2Int c)
        {
            bool ahead = c.x >= r.MinX && c.x <= r.MaxX && (c.y == r.MinY - 1 || c.y == r.MaxY + 1);
            bool astern = c.y >= r.MinY && c.y <= r.MaxY && (c.x == r.MinX - 1 || c.x == r.MaxX + 1);
            return ahead || astern;
        }

        /// <summary>
        /// Passable cell for the search: inside the window, off the map rim,
        /// free of every other route and of terrain a belt cannot be laid on.
        /// </summary>
        bool Free(Vector2Int c, int x0, int y0, int side)
        {
            if (c.x < x0 || c.y < y0 || c.x >= x0 + side || c.y >= y0 + side) return false;
            // A two-cell border around the map is never free.
            if (c.x < 2 || c.y < 2
                || c.x >= map.Size - 2 || c.y >= map.Size - 2) return false;
            int index = c.y * map.Size + c.x;
            if (taken.Contains(index)) return false;
            // Only classification 0 is buildable.
            if (map.Classification[index] != 0) return false;
            // A missing or shorter water array counts the cell as dry.
            return map.Water == null || map.Water.Length <= index || map.Water[index] == 0;
        }
    }
}
