/*
 * Display-only destruction effects for the client. DestructionEffects builds one instance of each
 * debris system in Init, using the quality from DestructionSetting. Each frame it feeds them from
 * the world's spawn and despawn queues and from structure deaths, then updates them all.
 * FoundryDebris loads per-part vehicle meshes from a packed binary and a JSON rig file, and bursts
 * a dying vehicle into pooled chunks posed from its rig. It pairs each death with a nearby corpse
 * appearing within about a second, so the chunks vanish when that corpse is removed. Init must run
 * before Frame; with quality Off, event handling, bursts and loading are skipped, but the update
 * calls still run.
 */
using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Structures;
using Perimeter.Sim;

namespace Perimeter.Client.Effects.Destruction
{
    /// <summary>
    /// The graphical payload of a death, in one place: building debris,
    /// vehicle debris, walker debris, box chunks and the death sequences.
    /// All of it is display-only.
    /// </summary>
    public sealed class DestructionEffects
    {
        /// <summary>
        /// Warm-up is deferred to the frame loop so the first spawn of a
        /// structure type does not carry the mesh bake (~1ms/frame).
        /// </summary>
        private const float PrepareBudgetMs = 1f;

        /// <summary>
        /// Set only at the end of Init, after every subsystem exists.
        /// </summary>
        public static DestructionEffects Instance { get; private set; }
        /// <summary>
        /// Read once in Init and handed to each debris constructor, so it stays fixed until Init
        /// runs again.
        /// </summary>
        public DestructionQuality Quality { get; private set; }

        /// <summary>
        /// Buildings, Foundry and Walkers stay null until Init; Shutdown and Clear use
        /// null-conditional calls and so work before Init, but Frame dereferences them directly.
        /// </summary>
        public BuildingDebris Buildings { get; private set; }
        public FoundryDebris Foundry { get; private set; }
        public WalkerDebris Walkers { get; private set; }
        /// <summary>
        /// Boxes and Sequences exist from construction, which is why they are never null-checked.
        /// </summary>
        public readonly StructureDebris Boxes = new StructureDebris();
        public readonly DeathSequences Sequences = new DeathSequences();

        /// <summary>The Console's owner colour for its debris.</summary>
        public static readonly Color ConsoleOwner =
            Fx.ToColor(0x4A9EFFu);

        /// <summary>
        /// Negates x before the ground lookup, so callers pass x in the same mirrored space that
        /// FoundryDebris uses for poses and meshes.
        /// </summary>
        private static readonly HeightAt Height =
            (x, z) => GroundSurface.SurfaceHeight(-x, z);

        /// <summary>
        /// Quality must be read first because each constructor captures it; Foundry and Walkers
        /// need a separate Init to load their data, and Sequences is cleared so a reused object
        /// starts with no blasts.
        /// </summary>
        public void Init()
        {
            Quality = DestructionSetting.Current;
            Buildings = new BuildingDebris(Quality);
            Foundry = new FoundryDebris(Quality);
            Foundry.Init();
            Walkers = new WalkerDebris(Quality);
            Walkers.Init();
            Boxes.Init();
            Sequences.Clear();
            Instance = this;
        }

        /// <summary>
        /// The static Instance is cleared only while it still points at this object, so shutting
        /// down an older instance after a newer Init leaves the newer one reachable.
        /// </summary>
        public void Shutdown()
        {
            Buildings?.Dispose();
            Foundry?.Shutdown();
            Walkers?.Shutdown();
            Boxes.Shutdown();
            Sequences.Clear();
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// Spawn and despawn adoption from the world's event queues, structure
        /// deaths, then the per-frame update of every debris kind.
        /// </summary>
        public void Frame(EffectsContext fx, float dt)
        {
            // With quality Off no queue is read, no building bursts and no warm-up happen; the
            // updates further down still run.
            if (Quality != DestructionQuality.Off)
            {
                var added = WorldEvents.EntityAdded;
                for (int i = 0; i < added.Count; i++)
                {
                    // The corpse test comes first, so an entity that is a corpse by kind or by
                    // type goes to the corpse table even if its type is also an enemy type; an
                    // enemy spawn drops any stale death for its id, and a structure spawn queues a
                    // warm-up.
                    ref readonly var e = ref added[i];
                    if (e.Kind == EntityKind.Corpse || TypeTables.IsCorpseType(e.Type))
                        Foundry.AddCorpse(e.Id, e.Type, e.X, e.Y);
                    else if (e.Kind == EntityKind.Enemy || TypeInfo.IsEnemy(e.Type))
                        Foundry.TrackSpawn(e.Id);
                    else if (e.Kind == EntityKind.Structure) Warm(e.Type);
                }
                var removed = WorldEvents.EntityRemoved;
                for (int i = 0; i < removed.Count; i++)
                {
                    // Removals mirror additions: a removed corpse takes its chunks with it, and a
                    // removed enemy loses its motion entry, so a reused id starts Track again at
                    // zero velocity.
                    ref readonly var e = ref removed[i];
                    if (e.Kind == EntityKind.Corpse || TypeTables.IsCorpseType(e.Type))
                        Foundry.RemoveCorpse(e.Id);
                    else if (e.Kind == EntityKind.Enemy || TypeInfo.IsEnemy(e.Type))
                        Foundry.Forget(e.Id);
                }

                // Each structure broken this frame becomes one building debris burst.
                var broken = StructureDeaths.Broken;
                for (int i = 0; i < broken.Count; i++)
                    Buildings.Burst(broken[i]);

                // Model preparation queued by Warm is spread over frames, at most PrepareBudgetMs
                // of work per call.
                Buildings.PrepareSome(PrepareBudgetMs);
                Foundry.Track(dt);
            }

            // Always advance sequences -- a quality change arriving mid-blast
            // must not strand a camera jolt.
            Sequences.Update(fx, dt);

            // All debris kinds advance whatever the quality; Height supplies ground contact for
            // those that land.
            Buildings.Update(dt, Height);
            Boxes.Update(dt);
            Foundry.Update(fx, dt, Height);
            Walkers.Update(dt);
        }

        /// <summary>
        /// Queues the model rig of a newly spawned structure type for preparation ahead of its
        /// first burst.
        /// </summary>
        private void Warm(int type)
        {
            // An unknown type returns null and is ignored.
            var info = StructureTypes.Get(type);
            // Belts and types without a model have no shed body.
            if (info == null || info.Belt || string.IsNullOrEmpty(info.ModelKey)) return;
            // The Console is not warmed.
            if (type == 61) return;
            Buildings.Queue(ModelRigs.Get(info.ModelKey));
        }

        // ---------------------------------------------------------- simulated --

        /// <summary>Box-chunk burst for a structure given its type, cell,
        /// rotation and owner colour.</summary>
        public void Chunks(int type, int cellX, int cellY, int rot, Color owner)
        {
            // Chunks, Tank and Walker all do nothing when quality is Off; the sequence methods
            // below have no such check, so death sequences still play.
            if (Quality == DestructionQuality.Off) return;
            Boxes.Burst(type, cellX, cellY, rot, owner);
        }

        /// <summary>
        /// The count of inserted chunks that Foundry.Burst returns is discarded here.
        /// </summary>
        public void Tank(int id, int type, float x, float y, float rot)
        {
            if (Quality == DestructionQuality.Off) return;
            Foundry.Burst(id, type, x, y, rot);
        }

        public void Walker(int type, float x, float groundY, float z)
        {
            if (Quality == DestructionQuality.Off) return;
            Walkers.Burst(type, x, groundY, z);
        }

        /// <summary>
        /// debrisKick is optional and handed unchanged to the sequence.
        /// </summary>
        public void HqNuke(EffectsContext fx, float x, float groundY, float z,
                           System.Action debrisKick = null)
        {
            Sequences.Play(fx, DeathSequences.HqNuke, x, groundY, z, debrisKick);
        }

        public void CommanderNuke(EffectsContext fx, float x, float groundY, float z,
                                  System.Action debrisKick = null)
        {
            Sequences.Play(fx, DeathSequences.CommanderNuke, x, groundY, z, debrisKick);
        }

        public void Fireball(EffectsContext fx, float x, float groundY, float z)
        {
            Sequences.Play(fx, DeathSequences.FireballOnly, x, groundY, z, null);
        }

        /// <summary>
        /// Empties every live effect but keeps loaded data, pools and Instance, unlike Shutdown.
        /// </summary>
        public void Clear()
        {
            Buildings?.Clear();
            Foundry?.Clear();
            Walkers?.Clear();
            Boxes.Clear();
            Sequences.Clear();
        }
    }

    /// <summary>
    /// Where the debris setting comes from: the command-line flag first, then
    /// the saved preference, then the default.
    /// </summary>
    public static class DestructionSetting
    {
        /// <summary>The smallest share of the largest piece that a kept piece
        /// may have, and the most pieces kept.</summary>
        public const float LargeShare = 0.12f;
        /// <summary>
        /// Used by Largest together with LargeShare: at most six indices survive.
        /// </summary>
        public const int LargeKeep = 6;

        /// <summary>
        /// Re-read on every access: "-destruction" followed by a value wins; if the flag is the
        /// last argument or absent, the saved preference is used, and a missing Preferences.Active
        /// passes null, which Parse turns into Large.
        /// </summary>
        public static DestructionQuality Current
        {
            get
            {
                string[] cli = System.Environment.GetCommandLineArgs();
                int at = System.Array.IndexOf(cli, "-destruction");
                return Parse(at >= 0 && at + 1 < cli.Length ? cli[at + 1]
                                                            : Preferences.Active?.DestructionQuality);
            }
        }

        /// <summary>Destroy in play mode, DestroyImmediate otherwise.</summary>
        public static void Free(Object o)
        {
            // Destroy is deferred and only works in play mode, so edit-mode callers need
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Exact, case-sensitive match: "Full", "large", null or any other text all give Large.
        /// </summary>
        public static DestructionQuality Parse(string value)
        {
            switch (value)
            {
                case "full": return DestructionQuality.Full;
                case "off": return DestructionQuality.Off;
                default: return DestructionQuality.Large;
            }
        }

        /// <summary>
        /// Indices into <paramref name="sizes"/>, largest first, at most
        /// LargeKeep, each at least 12% of the largest piece. <paramref name="keep"/>
        /// is caller-owned and reused.
        /// </summary>
        public static void Largest(IReadOnlyList<float> sizes, List<int> keep)
        {
            // Example: sizes [1, 0.1, 0.5, 0] sort to indices [0, 2, 1, 3]; the largest is 1 and
            // the bar 0.12, so 0 and 2 stay, 1 falls below the bar and 3 is zero, leaving [0, 2].
            keep.Clear();
            for (int i = 0; i < sizes.Count; i++) keep.Add(i);
            // List.Sort is not stable, so indices of equal sizes may come out in either order.
            keep.Sort((a, b) => sizes[b].CompareTo(sizes[a]));
            // An empty list gives 0 here and the loop below never runs.
            float most = keep.Count > 0 ? sizes[keep[0]] : 0f;
            // w is the write position; since w never passes i, compaction in place never
            // overwrites an entry not yet read.
            int w = 0;
            for (int i = 0; i < keep.Count; i++)
            {
                var size = sizes[keep[i]];
                // size > 0 drops zero and negative sizes even when the largest piece is itself
                // zero.
                if (size > 0f && size >= most * LargeShare && w < LargeKeep)
                    keep[w++] = keep[i];
            }
            keep.RemoveRange(w, keep.Count - w);
        }
    }

    /// <summary>
    /// Per-part copies of the vehicle models, so a dying vehicle can shed its
    /// parts as separate pieces of debris, matched to the corpse it leaves.
    /// </summary>
    public sealed class FoundryDebris
    {
        /// <summary>Hard total cap across every active burst.</summary>
        public const int Cap = 512;
        /// <summary>Inserts per frame.</summary>
        public const int FrameCap = 64;
        /// <summary>Chunks kept per piece pool across all live bursts.</summary>
        private const int PoolCap = 24;
        /// <summary>
        /// Placed in the z of the third per-instance vector that Update passes to DrawPool.Add for
        /// every chunk.
        /// </summary>
        private const float Darken = 0.62f;
        /// <summary>How long a piece streams smoke, and how often it lays a
        /// puff.</summary>
        private const float TrailSeconds = 0.9f;
        /// <summary>
        /// Puff spacing for trailing chunks; see the accumulator in Update.
        /// </summary>
        private const float TrailInterval = 0.06f;
        /// <summary>
        /// A death and a corpse pair only when their planar distance is below this, the nearest
        /// winning.
        /// </summary>
        private const float MatchDistance = 0.75f;
        /// <summary>
        /// Matching only needs a death under one second old, but keeping it this long also makes
        /// Burst refuse the same id again for twelve seconds.
        /// </summary>
        private const float DeathMemory = 12f;

        private readonly DestructionQuality quality;

        /// <summary>Chunks spawned this session.</summary>
        public int Spawned;
        /// <summary>
        /// Live chunks across every pool: raised in Burst, lowered only through Release or zeroed
        /// by Clear and Shutdown.
        /// </summary>
        public int Active { get; private set; }
        /// <summary>
        /// One pool per piece per model, shared by every type using that model.
        /// </summary>
        public int PieceTypes => all.Count;

        /// <summary>
        /// Vehicle type to its rig; a type missing here sheds nothing, and Sheds and Track both key
        /// off it.
        /// </summary>
        private readonly Dictionary<int, TypeRig> byType = new Dictionary<int, TypeRig>();
        private readonly List<Pool> all = new List<Pool>();
        /// <summary>
        /// Every mesh built by ReadPiece, kept so Shutdown can free it.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Corpse type of each loaded vehicle type; AddCorpse ignores corpses of any other type.
        /// </summary>
        private readonly HashSet<int> corpseTypes = new HashSet<int>();

        /// <summary>Recent deaths by unit id, so a corpse arriving afterwards
        /// can be matched to them.</summary>
        private readonly Dictionary<int, Death> deaths = new Dictionary<int, Death>();
        /// <summary>Corpses seen, so a burst arriving after the corpse still
        /// finds it.</summary>
        private readonly Dictionary<int, Corpse> corpses = new Dictionary<int, Corpse>();
        /// <summary>
        /// Per enemy id: x and y hold the last planar position, z and w its velocity per second.
        /// </summary>
        private readonly Dictionary<int, Vector4> motion = new Dictionary<int, Vector4>();
        /// <summary>
        /// Collects expired death ids so they can be removed after enumeration, since the
        /// dictionary cannot change while being enumerated.
        /// </summary>
        private readonly List<int> scratch = new List<int>();
        /// <summary>
        /// Grown to the largest part count seen and reused across bursts.
        /// </summary>
        private Matrix4x4[] pose = new Matrix4x4[16];

        /// <summary>
        /// Sum of Update's dt, used to stamp corpses and judge their age against one second.
        /// </summary>
        private float clock;
        /// <summary>
        /// Chunks Burst may still insert before the next Update resets the budget.
        /// </summary>
        private int allowance = FrameCap;

        public FoundryDebris(DestructionQuality quality) => this.quality = quality;

        // -------------------------------------------------------------- setup --

        public void Init()
        {
            // With Off nothing loads, byType stays empty, Sheds is false and Burst returns 0.
            if (quality == DestructionQuality.Off) return;

            var rigs = Resources.Load<TextAsset>("PerimeterUnits/unit-rigs");
            var packed = Resources.Load<TextAsset>("PerimeterEffects/Destruction/FoundryDebris");
            // Missing data also leaves byType empty, so the game runs on without vehicle debris.
            if (rigs == null || packed == null)
            {
                Debug.LogWarning("[destruction] Foundry debris data is missing; tanks shed nothing");
                return;
            }

            var file = JsonUtility.FromJson<RigFile>(rigs.text);
            // Keeps only bodies whose tier byte is 1 for Large or 0 otherwise, which after the
            // check above means Full.
            var bodies = Load(packed.bytes, quality == DestructionQuality.Large ? 1 : 0);

            // One set of pools per model name, shared by every type that uses
            // that model.
            var pools = new Dictionary<string, Pool[]>();
            foreach (var entry in file.foundry ?? System.Array.Empty<SpecRow>())
            {
                // Airborne entries and entries without parts or a model never get a rig.
                if (entry.airborne || entry.parts == null || entry.model == null) continue;
                // A model named with PackPrefix is looked up without it.
                string name = entry.model.StartsWith(PackPrefix, System.StringComparison.Ordinal)
                    ? entry.model.Substring(PackPrefix.Length) : entry.model;
                // A model with no body of the chosen tier leaves its type unregistered.
                if (!bodies.TryGetValue(name, out var pieces)) continue;

                if (!pools.TryGetValue(name, out var built))
                {
                    built = new Pool[pieces.Count];
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        // One DrawPool per piece, added to the shared registry with the fade
                        // setting of the structure kit.
                        var draw = PoolRegistry.Add(new DrawPool(
                            $"Debris foundry {name} {pieces[i].Id}", pieces[i].Mesh, 0,
                            StructureAssets.FadeFor(StructureAssets.Kit), false, true, true));
                        built[i] = new Pool { Piece = pieces[i], Draw = draw };
                        all.Add(built[i]);
                    }
                    pools[name] = built;
                }

                // Bind matrices are built per type, because types sharing a model can still differ
                // in parts.
                var binds = new Matrix4x4[entry.parts.Length];
                for (int i = 0; i < binds.Length; i++)
                    binds[i] = ColumnMajor(entry.parts[i].bind);
                byType[entry.type] = new TypeRig { Spec = entry, Bind = binds, Pools = built };
                // Registers the corpse type this vehicle leaves, so AddCorpse will accept it.
                corpseTypes.Add((int)TypeTables.CorpseTypeFor(entry.type));
            }
        }

        /// <summary>
        /// Chunks are not released one by one; clearing the pools and zeroing Active drops them all
        /// at once.
        /// </summary>
        public void Shutdown()
        {
            // The registry owns the DrawPools; only the meshes are freed here.
            foreach (var mesh in meshes)
                if (mesh != null) DestructionSetting.Free(mesh);
            meshes.Clear();
            all.Clear();
            byType.Clear();
            deaths.Clear();
            corpses.Clear();
            motion.Clear();
            Active = 0;
        }

        /// <summary>The pack is column-major and Unity's Matrix4x4 indexer is
        /// [row, column].</summary>
        private static Matrix4x4 ColumnMajor(float[] e)
        {
            // Null or short data gives identity, leaving the part exactly on its parent.
            if (e == null || e.Length < 16) return Matrix4x4.identity;
            var m = new Matrix4x4();
            // Example: the translation stored at e[12..14] lands in m[0..2, 3], the last column.
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++) m[r, c] = e[c * 4 + r];
            return m;
        }

        private const string PackPrefix = "foundry-";

        // ---------------------------------------------------------------- load --

        private Dictionary<string, List<Piece>> Load(byte[] data, int wanted)
        {
            // Layout: four magic characters, a UInt16 body count, then per body a tier byte, a
            // name, a UInt16 piece count and the pieces; each piece must be read or skipped in
            // turn because the stream is sequential.
            var result = new Dictionary<string, List<Piece>>();
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data));
            if (new string(r.ReadChars(4)) != "PFD1")
                throw new System.IO.InvalidDataException("FoundryDebris.bytes: bad magic");

            int counts = r.ReadUInt16();
            for (int body = 0; body < counts; body++)
            {
                int tier = r.ReadByte();
                string name = Str(r);
                int pieces = r.ReadUInt16();
                var kept = new List<Piece>(pieces);
                for (int i = 0; i < pieces; i++)
                {
                    // Pieces of other tiers are skipped without building meshes but still
                    // consumed.
                    var piece = ReadPiece(r, tier == wanted, name);
                    if (piece != null) kept.Add(piece);
                }
                // A name repeated within the wanted tier replaces the earlier list.
                if (tier == wanted)
                {
                    // stable sort by priority, file order breaking ties
                    var order = new List<(Piece p, int i)>();
                    for (int i = 0; i < kept.Count; i++) order.Add((kept[i], i));
                    // Example: priorities [2, 1, 2] in file order give pieces 1, 0, 2.
                    order.Sort((a, b) => a.p.Priority != b.p.Priority
                        ? a.p.Priority.CompareTo(b.p.Priority) : a.i.CompareTo(b.i));
                    var list = new List<Piece>(order.Count);
                    foreach (var o in order) list.Add(o.p);
                    result[name] = list;
                }
            }
            return result;
        }

        /// <summary>
        /// A one-byte count followed by that many characters.
        /// </summary>
        private static string Str(System.IO.BinaryReader r) =>
            new string(r.ReadChars(r.ReadByte()));

        private Piece ReadPiece(System.IO.BinaryReader r, bool keep, string model)
        {
            string id = Str(r);
            // Index into the type's parts; Burst skips pieces whose index is out of range.
            int parent = r.ReadInt16();
            var pivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float mass = r.ReadSingle();
            int priority = r.ReadInt16();
            // Positions are int16 times this step: a stored 2 gives a step of 2/32767, so 32767
            // maps to 2.0.
            float step = r.ReadSingle() / 32767f;
            int vertexCount = (int)r.ReadUInt32();
            int indexCount = (int)r.ReadUInt32();

            // Each vertex takes 12 bytes (three int16 positions, three normal bytes, three colour
            // bytes) and each index 4 bytes past 65535 vertices, else 2; 100 vertices with 300
            // indices skip 1800 bytes.
            if (!keep)
            {
                // skip, without allocating
                r.BaseStream.Seek(vertexCount * (6L + 3 + 3)
                                  + indexCount * (vertexCount > ushort.MaxValue ? 4L : 2L),
                                  System.IO.SeekOrigin.Current);
                return null;
            }

            var pos = new Vector3[vertexCount];
            var nrm = new Vector3[vertexCount];
            var col = new Color[vertexCount];
            var uv = new Vector2[vertexCount];
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            // min starts at the float maximum and max at its negation, so the first vertex sets
            // both.
            var max = -min;
            const float Srgb = 2.2f;
            for (int v = 0; v < vertexCount; v++)
            {
                // X is negated for positions and normals alike, mirroring the model into Unity
                // space.
                pos[v] = new Vector3(-r.ReadInt16() * step, r.ReadInt16() * step, r.ReadInt16() * step);
                nrm[v] = new Vector3(-r.ReadSByte() / 127f, r.ReadSByte() / 127f, r.ReadSByte() / 127f).normalized;
                // The file's colours are sRGB; Unity's are linear.
                col[v] = new Color(Mathf.Pow(r.ReadByte() / 255f, Srgb),
                                   Mathf.Pow(r.ReadByte() / 255f, Srgb),
                                   Mathf.Pow(r.ReadByte() / 255f, Srgb), 1f);
                // Every vertex gets the same uv, and uv2 and uv3 are zero arrays; these channels
                // carry no per-vertex data here.
                uv[v] = new Vector2(0f, 1f);
                min = Vector3.Min(min, pos[v]);
                max = Vector3.Max(max, pos[v]);
            }
            var idx = new int[indexCount];
            for (int i = 0; i < indexCount; i++)
                idx[i] = (int)(vertexCount > ushort.MaxValue ? r.ReadUInt32() : r.ReadUInt16());

            // negating X flips the winding, so each triangle is turned back
            for (int i = 0; i + 2 < indexCount; i += 3) (idx[i + 1], idx[i + 2]) = (idx[i + 2], idx[i + 1]);

            var mesh = new Mesh { name = $"FoundryDebris {model} {id}",
                indexFormat = vertexCount > ushort.MaxValue
                    ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.vertices = pos;
            mesh.normals = nrm;
            mesh.colors = col;
            mesh.uv = uv;
            mesh.uv2 = new Vector2[vertexCount];
            mesh.uv3 = new Vector2[vertexCount];
            mesh.SetIndices(idx, MeshTopology.Triangles, 0);
            mesh.RecalculateBounds();
            // Passing true drops the CPU copy, so the mesh data cannot be read back from script
            // afterwards.
            mesh.UploadMeshData(true);
            meshes.Add(mesh);

            return new Piece
            {
                Id = id, ParentIndex = parent,
                // The pivot is mirrored in X like the vertices.
                Pivot = new Vector3(-pivot.x, pivot.y, pivot.z), Mass = Mathf.Max(0.01f, mass),
                Priority = priority, Mesh = mesh,
                Half = vertexCount > 0 ? (max - min) * 0.5f : Vector3.zero,
            };
        }

        /// <summary>
        /// True only for types given a rig in Init.
        /// </summary>
        public bool Sheds(int type) => byType.ContainsKey(type);

        /// <summary>A spawn is not a death, whatever the cache carried over from
        /// a previous appearance of the same id.</summary>
        public void TrackSpawn(int id) => deaths.Remove(id);

        // --------------------------------------------------------- simulated --

        /// <summary>Records each tracked walker's last planar position and its
        /// velocity since the previous call.</summary>
        public void Track(float dt)
        {
            // Does nothing before any rig loads or on a zero or negative dt, which would divide by
            // zero below.
            if (byType.Count == 0 || dt <= 0f) return;
            var entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref readonly var e = ref entities[i];
                // Only entities of kind Enemy whose type has a rig are tracked.
                if (e.Kind != EntityKind.Enemy || !byType.ContainsKey(e.Type)) continue;
                // Example: last (10, 5), now (10.5, 5) with dt 0.1 gives velocity (5, 0).
                if (motion.TryGetValue(e.Id, out var last))
                    motion[e.Id] = new Vector4(e.X, e.Y,
                        (e.X - last.x) / dt, (e.Y - last.y) / dt);
                else
                    motion[e.Id] = new Vector4(e.X, e.Y, 0f, 0f);
            }
        }

        /// <summary>
        /// A corpse of an unregistered type is ignored and has no chunks to take with it.
        /// </summary>
        public void AddCorpse(int id, int type, float x, float z)
        {
            // A corpse id already known is not added twice.
            if (!corpseTypes.Contains(type) || corpses.ContainsKey(id)) return;
            var c = new Corpse { Type = type, X = x, Z = z, Born = clock };
            corpses[id] = c;
            // remembered deaths match by type AND place
            Death match = null;
            float best = MatchDistance;
            foreach (var d in deaths.Values)
            {
                float dist = Mathf.Sqrt((d.X - x) * (d.X - x) + (d.Z - z) * (d.Z - z));
                // A death matches only if under a second old, not yet bound, of the type that
                // leaves this corpse type, and nearer than any earlier candidate.
                if (d.Age < 1f && d.Corpse < 0 && (int)TypeTables.CorpseTypeFor(d.Type) == type && dist < best)
                {
                    match = d;
                    best = dist;
                }
            }
            if (match != null) Bind(match, id);
        }

        /// <summary>
        /// Links both ways; the corpse side is set only if that corpse is still in the table.
        /// </summary>
        private void Bind(Death death, int corpseId)
        {
            death.Corpse = corpseId;
            if (corpses.TryGetValue(corpseId, out var c)) c.Death = death;
        }

        /// <summary>Chunks that belong to a removed corpse go with it.</summary>
        public void RemoveCorpse(int id)
        {
            // An unknown id returns at once; otherwise every slot of every pool is scanned.
            if (!corpses.Remove(id)) return;
            foreach (var pool in all)
                for (int i = 0; i < PoolCap; i++)
                {
                    ref var c = ref pool.Slots[i];
                    if (c.Live && c.Death != null && c.Death.Corpse == id) Release(ref c);
                }
        }

        /// <summary>
        /// Active drops only for a live chunk, so a second release of the same slot cannot drive it
        /// negative.
        /// </summary>
        private void Release(ref Chunk c)
        {
            if (c.Live) Active--;
            c.Live = false;
            c.Death = null;
        }

        /// <summary>
        /// Bursts a dying vehicle into its pieces, posed from the type's rig
        /// and the vehicle's position and rotation. Returns the chunks inserted.
        /// </summary>
        public int Burst(int id, int type, float x, float y, float rot)
        {
            // Returns 0 when the type has no rig or the id already died within the last
            // DeathMemory seconds.
            if (!byType.TryGetValue(type, out var rig) || deaths.ContainsKey(id)) return 0;
            var spec = rig.Spec;
            // Ground height is sampled at the floored position.
            float groundY = World.HeightAt(Mathf.Floor(x), Mathf.Floor(y));

            // Half angle for a quaternion about Y: rot 0 gives a turn of π/2, yaw π/4 and the
            // quaternion (0, 0.707, 0, 0.707); world y becomes Unity z in the position.
            float yaw = (-rot + Mathf.PI / 2f) * 0.5f;
            var chassis = Matrix4x4.TRS(new Vector3(x, groundY, y),
                new Quaternion(0f, Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)),
                Vector3.one * spec.scale);

            // each part's pose is its parent's pose times its bind matrix
            if (pose.Length < spec.parts.Length) pose = new Matrix4x4[spec.parts.Length];
            for (int i = 0; i < spec.parts.Length; i++)
            {
                int p = spec.parts[i].parent;
                // A parent must come before its child; a negative or later parent attaches the
                // part to the chassis instead. Parents [-1, 0, 1] form a chain.
                pose[i] = (p < 0 || p >= i ? chassis : pose[p]) * rig.Bind[i];
            }
            // Mirroring is applied only after the whole hierarchy is multiplied, so parents and
            // children combine before the flip.
            for (int i = 0; i < spec.parts.Length; i++) Mirror(ref pose[i]);

            // Burst directions radiate from part 0's mirrored position.
            Vector3 center = pose[0].GetColumn(3);

            // Recorded before any insert, so a burst that finds no free slot still blocks repeats
            // for this id.
            var death = new Death { Id = id, Type = type, X = x, Z = y };
            deaths[id] = death;
            // the corpse may already be here
            int corpseId = -1; float best = MatchDistance;
            // A corpse qualifies if unbound, born within the last second, of the matching corpse
            // type and nearest within MatchDistance.
            foreach (var kv in corpses)
            {
                var c = kv.Value;
                float d = Mathf.Sqrt((c.X - x) * (c.X - x) + (c.Z - y) * (c.Z - y));
                if (c.Death == null && clock - c.Born < 1f && c.Type == (int)TypeTables.CorpseTypeFor(type)
                    && d < best)
                { corpseId = kv.Key; best = d; }
            }
            if (corpseId >= 0) Bind(death, corpseId);

            // An untracked id gives zero velocity; x is negated for the mirror and world y maps to
            // z, so (5, 0) becomes a bias of (-3.25, 0, 0).
            motion.TryGetValue(id, out var velocity);
            var bias = new Vector3(-velocity.z, 0f, velocity.w) * 0.65f;

            int inserted = 0;
            foreach (var pool in rig.Pools)
            {
                // Stops at the per-frame allowance or the total Cap; later pieces of this burst
                // are lost.
                if (allowance <= 0 || Active >= Cap) break;
                var piece = pool.Piece;
                // A piece whose parent index is out of range for this type is skipped.
                if (piece.ParentIndex < 0 || piece.ParentIndex >= spec.parts.Length) continue;
                int slot = -1;
                // First free slot; a full pool skips this piece but other pools are still tried.
                for (int i = 0; i < PoolCap; i++) if (!pool.Slots[i].Live) { slot = i; break; }
                if (slot < 0) continue;

                ref var c = ref pool.Slots[slot];
                var world = pose[piece.ParentIndex] * Matrix4x4.Translate(piece.Pivot);
                c.Body = new DebrisBody
                {
                    Position = world.GetColumn(3), Rotation = world.rotation,
                    Scale = world.lossyScale, Half = piece.Half,
                };
                // outward from the model centre at 1.6..3.1/sqrt(mass),
                // plus a 3.5..5.5 upward launch
                float dir = Mathf.Atan2(c.Body.Position.z - center.z, c.Body.Position.x - center.x)
                            + (Fx.Rand() - 0.5f) * 0.7f;
                float planar = (1.6f + Fx.Rand() * 1.5f) / Mathf.Sqrt(piece.Mass);
                c.Body.Velocity = new Vector3(Mathf.Cos(dir) * planar, 3.5f + Fx.Rand() * 2f,
                                              Mathf.Sin(dir) * planar) + bias;
                // Spin per axis is scaled by 9/sqrt(mass).
                c.Body.Spin = new Vector3(Fx.Rand() - 0.5f, Fx.Rand() - 0.5f, Fx.Rand() - 0.5f)
                              * (9f / Mathf.Sqrt(piece.Mass));
                // Only the first two pieces of a burst lay a trail.
                c.Trail = inserted < 2;
                c.TrailAge = 0;
                c.Age = 0f;
                // Each chunk lives 8 to 12 seconds.
                c.Life = 8f + Fx.Rand() * 4f;
                c.Death = death;
                c.Live = true;
                Active++;
                allowance--;
                inserted++;
            }
            Spawned += inserted;
            return inserted;
        }

        /// <summary>World -> Unity coordinates: negate x, component-wise, which
        /// keeps the rotation proper.</summary>
        private static void Mirror(ref Matrix4x4 m)
        {
            // Equivalent to flipping x on both sides: row 0 and column 0 are negated, m00 twice
            // and so unchanged, and m03 flips the x translation.
            m.m01 = -m.m01; m.m02 = -m.m02; m.m03 = -m.m03;
            m.m10 = -m.m10; m.m20 = -m.m20;
        }

        public void Update(EffectsContext fx, float dt, HeightAt height)
        {
            // The allowance resets even on a zero dt, so Burst's budget is per Update call.
            allowance = FrameCap;
            if (dt <= 0f) return;
            clock += dt;

            // Deaths age here and expire after DeathMemory seconds; ids are removed after the
            // loop.
            if (deaths.Count > 0)
            {
                scratch.Clear();
                foreach (var kv in deaths)
                {
                    kv.Value.Age += dt;
                    if (kv.Value.Age > DeathMemory) scratch.Add(kv.Key);
                }
                foreach (var id in scratch) deaths.Remove(id);
            }
            // With no live chunks there is nothing to move or draw.
            if (Active == 0) return;

            var hull = new Vector4(0f, 0f, Darken, 0f);
            foreach (var pool in all)
                for (int i = 0; i < PoolCap; i++)
                {
                    ref var c = ref pool.Slots[i];
                    if (!c.Live) continue;
                    c.Age += dt;
                    // A chunk past its life is released before it moves or draws.
                    if (c.Age >= c.Life) { Release(ref c); continue; }

                    SolidDebris.Advance(ref c.Body, dt, height);

                    // Example with dt 0.05: the accumulator reaches 0.05, then 0.10, emits a puff
                    // and keeps 0.04; the modulo carries the remainder forward.
                    if (c.Trail && !c.Body.Settled && c.Age < TrailSeconds)
                    {
                        c.TrailAge += dt;
                        if (c.TrailAge >= TrailInterval)
                        {
                            c.TrailAge %= TrailInterval;
                            if (fx != null)
                                Blasts.Emit(fx, Blasts.MissileTrail, c.Body.Position, 1f);
                        }
                    }

                    // Alpha is the remaining life capped at 1, so a chunk fades over its last
                    // second.
                    var color = new Vector4(1f, 1f, 1f, Mathf.Min(1f, c.Life - c.Age));
                    var matrix = Matrix4x4.TRS(c.Body.Position, c.Body.Rotation, c.Body.Scale);
                    // Draw pools are filled anew every frame with each live chunk.
                    pool.Draw.Add(ref matrix, ref color, ref hull);
                }
        }

        /// <summary>
        /// A later Track starts this id's velocity again from zero.
        /// </summary>
        public void Forget(int id) => motion.Remove(id);

        /// <summary>
        /// Drops live chunks, deaths and corpses but keeps motion, clock and the loaded pools.
        /// </summary>
        public void Clear()
        {
            foreach (var pool in all)
                for (int i = 0; i < PoolCap; i++)
                    if (pool.Slots[i].Live) Release(ref pool.Slots[i]);
            Active = 0;
            deaths.Clear();
            corpses.Clear();
            allowance = FrameCap;
        }

        // --------------------------------------------------------------- pack --

        [System.Serializable] private class RigFile { public SpecRow[] foundry; }

        [System.Serializable]
        private class SpecRow
        {
            public int type;
            public string model;
            public bool airborne;
            public float scale = 1f;
            public PartRow[] parts;
        }

        [System.Serializable]
        private class PartRow
        {
            /// <summary>
            /// -1 attaches the part straight to the chassis in Burst.
            /// </summary>
            public int parent = -1;
            public float[] bind;
        }

        private sealed class Piece
        {
            public string Id;
            public int ParentIndex;
            public Vector3 Pivot;
            public float Mass;
            public int Priority;
            public Mesh Mesh;
            public Vector3 Half;
        }

        /// <summary>
        /// Fixed PoolCap slots per piece, shared by all live bursts of every type using the model.
        /// </summary>
        private sealed class Pool
        {
            public Piece Piece;
            public DrawPool Draw;
            public Chunk[] Slots = new Chunk[PoolCap];
        }

        private sealed class TypeRig
        {
            public SpecRow Spec;
            public Matrix4x4[] Bind;
            public Pool[] Pools;
        }

        /// <summary>
        /// Corpse stays -1 until Bind pairs the death with a corpse.
        /// </summary>
        private sealed class Death
        {
            public int Id;
            public int Type;
            public float X, Z;
            public float Age;
            public int Corpse = -1;
        }

        private sealed class Corpse
        {
            public int Type;
            public float X, Z;
            public float Born;
            public Death Death;
        }

        /// <summary>
        /// A struct in the pool arrays; code takes it by ref so changes land in the array itself.
        /// </summary>
        private struct Chunk
        {
            public bool Live;
            public bool Trail;
            public DebrisBody Body;
            public float Age, Life;
            public float TrailAge;
            public Death Death;
        }
    }
}
