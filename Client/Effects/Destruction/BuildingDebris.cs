/*
 * Fractures a structure rig's draw pools into cached fragment pools, and when the structure dies
 * spawns its heaviest fragments as debris chunks in a fixed slot array that Update moves, draws
 * and retires. Queue and PrepareSome spread the fracturing across frames under a time budget,
 * while Burst prepares the rig on the spot if it has no cache entry yet. Fragment pools are cached
 * by mesh, submesh and material, and in Large mode also per solid, so rigs that share a source
 * reuse the same fragments. Update must run every frame: it refills the spawn allowance that Burst
 * uses up. Dispose frees every fragment mesh and empties all caches.
 */
namespace Perimeter.Client.Effects.Destruction;

using System.Collections.Generic;
using System.Diagnostics;
using Perimeter.Client.Effects;
using Perimeter.Client.Structures;
using UnityEngine;

/// <summary>Structural chunks for building destruction. The draw pools of each
/// rig are fractured once into fragment pools, cached by source mesh, submesh
/// and material. When a structure dies, its heaviest fragments are spawned as
/// solid debris that flies outward from the structure's centre, falls and fades
/// out. In Large mode only the largest pieces are used. Off allocates nothing
/// and bursts are a no-op.</summary>
public sealed class BuildingDebris {
    /// <summary>
    /// Length of the chunk slot array and the limit on live chunks; Burst stops once Active reaches
    /// it.
    /// </summary>
    public const int Cap = 512;
    /// <summary>
    /// Spawns allowed between two Update calls, tracked by allowance.
    /// </summary>
    public const int FrameCap = 64;
    /// <summary>Most live chunks of one fragment at a time.</summary>
    private const int PoolCap = 16;
    /// <summary>Most distinct fragment types live at once.</summary>
    private const int ActiveTypeCap = 96;
    /// <summary>
    /// Per-burst spawn limits for Full and Large modes.
    /// </summary>
    private const int DeathCapFull = 32;
    private const int DeathCapLarge = 12;
    /// <summary>
    /// Compared with the scaled-free bounds measure in Fracture and with BuildingFragments.Area of
    /// a single solid in FragmentsOf; anything below it yields no fragments.
    /// </summary>
    private const float LargeMinSize = 0.025f;
    private const float Darken = 0.7f;
    /// <summary>
    /// A source needs at least this many connected solids before Large mode uses it solid by solid.
    /// </summary>
    private const int MergedSolids = 8;
    private readonly DestructionQuality quality;
    private readonly Chunk[] chunks;
    /// <summary>
    /// Spawned and PrepareMs are running totals that neither Clear nor Dispose resets.
    /// </summary>
    public int Spawned;
    public double PrepareMs;

    public int Active { get; private set; }
    public int Prepared { get; private set; }

    private readonly Dictionary<(Mesh Mesh, int Submesh, Material Material), FragmentPool[]> bySource = new();
    /// <summary>
    /// Per rig, indexed like rig.Pools; an entry stays null where that pool produced no fragments.
    /// </summary>
    private readonly Dictionary<ModelRig, FragmentPool[][]> byRig = new();
    private readonly Queue<ModelRig> queue = new();
    /// <summary>
    /// Mirrors the queue so a rig cannot be queued twice; the entry is removed when the rig is
    /// dequeued.
    /// </summary>
    private readonly HashSet<ModelRig> queued = new();
    /// <summary>
    /// Fragment pools with at least one live chunk; its Count is the number of distinct live types
    /// checked against ActiveTypeCap.
    /// </summary>
    private readonly HashSet<FragmentPool> livePools = new();
    private readonly List<Candidate> candidates = new(64);
    /// <summary>
    /// sizes, candidatePool and candidateSolid are parallel per-candidate lists filled by Prepare,
    /// and keep holds indices into them.
    /// </summary>
    private readonly List<float> sizes = new();
    private readonly List<int> keep = new();
    private readonly List<Mesh> meshes = new();
    private int allowance = FrameCap;
    private bool LargeOnly => quality == DestructionQuality.Large;
    private readonly List<int> candidatePool = new();
    private readonly List<int> candidateSolid = new();
    private readonly Dictionary<(Mesh, int, Material), SourceSolids> solidsBySource = new();
    private readonly Dictionary<(Mesh, int, Material, int), FragmentPool[]> bySolid = new();

    public BuildingDebris(DestructionQuality quality) {
        this.quality = quality;
        chunks = new Chunk[quality == DestructionQuality.Off ? 0 : Cap];
    }

    /// <summary>
    /// Ignores rigs that are already prepared or already waiting.
    /// </summary>
    public void Queue(ModelRig rig) {
        if (quality == DestructionQuality.Off || rig == null
            || byRig.ContainsKey(rig) || !queued.Add(rig)) return;
        queue.Enqueue(rig);
    }

    public void PrepareSome(float budgetMs) {
        if (queue.Count == 0) return;
        long start = Stopwatch.GetTimestamp();
        // Budget converted to timestamp ticks; for example 2 ms at a frequency of 10,000,000 gives
        // 20,000 ticks. The check runs after each Prepare, so one call always prepares at least
        // one rig even when that rig alone exceeds the budget.
        long limit = (long)(budgetMs * 0.001 * Stopwatch.Frequency);
        while (queue.Count > 0) {
            ModelRig rig = queue.Dequeue();
            queued.Remove(rig);
            Prepare(rig);
            if (Stopwatch.GetTimestamp() - start > limit) break;
        }
    }

    public void Prepare(ModelRig rig) {
        if (quality == DestructionQuality.Off || rig == null || byRig.ContainsKey(rig)) return;
        long start = Stopwatch.GetTimestamp();
        RigPool[] pools = rig.Pools;
        FragmentPool[][] res = new FragmentPool[pools.Length][];
        sizes.Clear();
        candidatePool.Clear();
        candidateSolid.Clear();
        for (int i = 0; i < pools.Length; i++) {
            ref RigPool rp = ref pools[i];
            // Glow and band pools and pools with a missing mesh or an out-of-range submesh never
            // shed debris.
            if (rp.Glow || rp.Band || rp.Pool == null
                || rp.Pool.Mesh == null || rp.Pool.Submesh >= rp.Pool.Mesh.subMeshCount) continue;
            Vector3 scale = rp.RestToModel.lossyScale;
            float lift = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // Sizes here are area-like, so the largest axis scale is squared; a scale of (2,1,1)
            // multiplies a solid's area by 4.
            lift *= lift;
            // Only authored rigs in Large mode, and only pools whose Part is negative, are split
            // into separate solids, and Solids can still return null.
            SolidList solids = LargeOnly && rig.Authored && rp.Part < 0 ? Solids(rp.Pool) : null;
            if (solids != null) {
                for (int s = 0; s < solids.Count; s++) {
                    sizes.Add(solids[s].Item1 * lift);
                    candidatePool.Add(i);
                    candidateSolid.Add(s);
                }
            } else {
                Vector3 bounds = rp.Pool.Mesh.GetSubMesh(rp.Pool.Submesh).bounds.size;
                bounds = new Vector3(bounds.x * Mathf.Abs(scale.x), bounds.y * Mathf.Abs(scale.y), bounds.z * Mathf.Abs(scale.z));
                // Half the surface area of the scaled bounds box; a 1×2×3 box gives 2+3+6 = 11.
                sizes.Add(bounds.x * bounds.y + bounds.x * bounds.z + bounds.y * bounds.z);
                candidatePool.Add(i);
                candidateSolid.Add(-1);
            }
        }
        keep.Clear();
        // Large mode leaves the choice to DestructionSetting.Largest, and the other modes keep
        // every candidate with a positive size.
        if (LargeOnly) DestructionSetting.Largest(sizes, keep);
        else for (int i = 0; i < sizes.Count; i++) if (sizes[i] > 0f) keep.Add(i);
        // Grouped by rig pool index so that several solids from one pool end up in a single array.
        List<FragmentPool>[] gather = new List<FragmentPool>[pools.Length];
        foreach (int i in keep) {
            int part = candidatePool[i];
            FragmentPool[] frags = FragmentsOf(pools[part].Pool, candidateSolid[i]);
            if (frags.Length > 0)
                (gather[part] ??= new List<FragmentPool>()).AddRange(frags);
        }
        for (int i = 0; i < pools.Length; i++)
            if (gather[i] != null) res[i] = gather[i].ToArray();
        byRig[rig] = res;
        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        PrepareMs += ms;
        // Only preparations slower than 20 ms are logged.
        if (ms > 20.0) UnityEngine.Debug.Log($"[destruction] prepared {rig.Key} in {ms:F0} ms");
    }

    /// <summary>
    /// Splits a source into connected solids and caches them with their areas, even when there are
    /// too few to use, so a later call only repeats the count check.
    /// </summary>
    private SolidList Solids(DrawPool source) {
        var key = (source.Mesh, source.Submesh, source.Material);
        if (!solidsBySource.TryGetValue(key, out SourceSolids entry)) {
            List<List<BuildingFragments.Vertex>> all = BuildingFragments.Components(
                BuildingFragments.Read(source.Mesh, source.Submesh));
            entry = new SourceSolids { Tris = all, Area = new List<float>(all.Count) };
            foreach (List<BuildingFragments.Vertex> tris in all)
                entry.Area.Add(BuildingFragments.Area(tris));
            solidsBySource[key] = entry;
        }
        // Too few separate solids: the source is fractured as a whole instead.
        return entry.Count >= MergedSolids ? new SolidList(entry) : null;
    }

    /// <summary>
    /// A solid index of -1 fractures the whole source. Any other index turns that one solid into a
    /// single whole fragment, which depends on Solids having filled solidsBySource earlier in the
    /// same Prepare.
    /// </summary>
    private FragmentPool[] FragmentsOf(DrawPool source, int solid) {
        if (solid < 0) {
            var mesh = (source.Mesh, source.Submesh, source.Material);
            if (!bySource.TryGetValue(mesh, out FragmentPool[] shards)) {
                shards = Fracture(source);
                bySource[mesh] = shards;
            }
            return shards;
        }
        var whole = (source.Mesh, source.Submesh, source.Material, solid);
        if (!bySolid.TryGetValue(whole, out FragmentPool[] frags)) {
            List<BuildingFragments.Vertex> tris = solidsBySource[(source.Mesh, source.Submesh, source.Material)].Tris[solid];
            // Small solids are cached as an empty array, so they are never measured again.
            frags = BuildingFragments.Area(tris) < LargeMinSize
                ? System.Array.Empty<FragmentPool>()
                : Pools(source, new List<BuildingFragment> { BuildingFragments.Whole(tris, source.Mesh.name + " solid " + solid) }, " solid " + solid);
            bySolid[whole] = frags;
        }
        return frags;
    }

    /// <summary>
    /// Unlike Prepare, the Large-mode size check here uses unscaled mesh-space bounds.
    /// </summary>
    private FragmentPool[] Fracture(DrawPool source) {
        Mesh mesh = source.Mesh;
        if (LargeOnly) {
            // Too small to shed large debris.
            Vector3 bounds = mesh.GetSubMesh(source.Submesh).bounds.size;
            if (bounds.x * bounds.y + bounds.x * bounds.z + bounds.y * bounds.z < LargeMinSize)
                return System.Array.Empty<FragmentPool>();
        }
        return Pools(source, BuildingFragments.Fracture(mesh, source.Submesh, LargeOnly));
    }

    /// <summary>
    /// Each fragment gets its own registered DrawPool that uses the fade variant of the source
    /// material. Its mesh is recorded so Dispose can free it, and the label keeps the names of
    /// per-solid pools distinct.
    /// </summary>
    private FragmentPool[] Pools(DrawPool source, List<BuildingFragment> fragments, string label = "") {
        FragmentPool[] pools = new FragmentPool[fragments.Count];
        for (int i = 0; i < fragments.Count; i++) {
            meshes.Add(fragments[i].Mesh);
            DrawPool pool = new("Debris " + source.Name + label + " " + i, fragments[i].Mesh, 0,
                StructureAssets.FadeFor(source.Material), false, true, true);
            PoolRegistry.Add(pool);
            pools[i] = new FragmentPool { Fragment = fragments[i], Pool = pool };
        }
        Prepared += pools.Length;
        return pools;
    }

    /// <summary>One structure just died. Returns the chunks spawned this burst.</summary>
    public int Burst(in BrokenStructure broken) {
        if (quality == DestructionQuality.Off || broken.Rig == null
            || broken.Matrices == null) return 0;
        if (!byRig.TryGetValue(broken.Rig, out FragmentPool[][] source)) {
            // With quality not Off and a non-null rig, Prepare always stores an entry, so the
            // lookup that follows succeeds.
            Prepare(broken.Rig);
            source = byRig[broken.Rig];
        }
        RigPool[] rps = broken.Rig.Pools;
        // The bounds start inverted so the first corner sets them; if no pool contributes, min.x
        // stays above max.x.
        Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
        for (int p = 0; p < rps.Length && p < broken.Matrices.Length; p++) {
            DrawPool pool = rps[p].Pool;
            if (rps[p].Glow || pool == null || pool.Mesh == null || pool.Submesh >= pool.Mesh.subMeshCount) continue;
            var b = pool.Mesh.GetSubMesh(pool.Submesh).bounds;
            // The three low bits of c select the sign on each axis; c = 5 gives (+x, -y, +z).
            for (int c = 0; c < 8; c++) {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) != 0 ? 1 : -1, (c & 2) != 0 ? 1 : -1, (c & 4) != 0 ? 1 : -1));
                Vector3 w = broken.Matrices[p].MultiplyPoint3x4(corner);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
        }
        if (min.x > max.x) return 0; // no visible geometry
        // Centre of the structure's world-space box, which chunks fly away from in the horizontal
        // plane.
        Vector3 center = (min + max) * 0.5f;
        candidates.Clear();
        for (int p = 0; p < source.Length && p < broken.Matrices.Length; p++) {
            FragmentPool[] pool = source[p];
            if (pool == null) continue;
            Matrix4x4 parent = broken.Matrices[p];
            float lift = MaxScale(parent);
            foreach (FragmentPool fp in pool)
                candidates.Add(new Candidate { Pool = fp, Parent = parent, Weight = fp.Fragment.Half.magnitude * lift });
        }
        candidates.Sort((a, b) => b.Weight.CompareTo(a.Weight));
        float heaviest = candidates.Count > 0 ? candidates[0].Weight : 0f;
        // types starts at the number of fragment types already live from earlier bursts.
        int spawned = 0, types = livePools.Count, limit = LargeOnly ? DeathCapLarge : DeathCapFull, tried = 0;
        foreach (Candidate c in candidates) {
            // Large mode skips anything lighter than a quarter of the heaviest; with a heaviest
            // weight of 4, weights under 1 are skipped.
            if (LargeOnly && c.Weight < heaviest * 0.25f) continue;
            // The global limits end the burst, while the type and per-pool caps below only skip a
            // candidate so lighter ones can still spawn.
            if (allowance <= 0 || Active >= Cap) break;
            if (spawned >= limit) break;
            FragmentPool fp = c.Pool;
            bool seen = livePools.Contains(fp);
            // Type cap (see constant): revisit an already-live fragment type,
            // only count a new type while distinct shapes remain, never let
            // one pool monopolize the instanced argument table.
            if (!seen && types >= ActiveTypeCap) continue;
            if (fp.Active >= PoolCap) continue;
            while (tried < chunks.Length && chunks[tried].Live) tried++;
            if (tried >= chunks.Length) break;
            ref Chunk ch = ref chunks[tried];
            // The chunk starts where the fragment sits inside the structure: the parent matrix
            // followed by the fragment's pivot.
            Matrix4x4 m = c.Parent * Matrix4x4.Translate(fp.Fragment.Pivot);
            ch.Live = true;
            ch.Pool = fp;
            ch.Owner = broken.Owner;
            ch.Age = 0f;
            ch.Life = 8f + Fx.Rand() * 4f;
            ch.Body = new DebrisBody {
                Position = m.GetColumn(3), Rotation = m.rotation, Scale = m.lossyScale, Half = fp.Fragment.Half,
            };
            // The heading points outward from the centre in the XZ plane, with a random offset
            // scaled by 0.5.
            float ang = Mathf.Atan2(ch.Body.Position.z - center.z, ch.Body.Position.x - center.x) + (Fx.Rand() - 0.5f) * 0.5f;
            float speed = 1.2f + Fx.Rand() * 2f;
            ch.Body.Velocity = new Vector3(Mathf.Cos(ang) * speed, 3.5f + Fx.Rand() * 3f, Mathf.Sin(ang) * speed);
            ch.Body.Spin = new Vector3(Fx.Rand() - 0.5f, Fx.Rand() - 0.5f, Fx.Rand() - 0.5f) * 6f;
            fp.Active++;
            allowance--;
            Active++;
            spawned++;
            if (!seen) { types++; livePools.Add(fp); }
        }
        Spawned += spawned;
        return spawned;
    }

    /// <summary>
    /// The lengths of the first three columns are the axis scales, and the square root is taken
    /// only once; column lengths of 2, 1 and 3 return 3.
    /// </summary>
    private static float MaxScale(in Matrix4x4 m) {
        float sx = ((Vector3)m.GetColumn(0)).sqrMagnitude;
        float sy = ((Vector3)m.GetColumn(1)).sqrMagnitude;
        float sz = ((Vector3)m.GetColumn(2)).sqrMagnitude;
        return Mathf.Sqrt(Mathf.Max(sx, Mathf.Max(sy, sz)));
    }

    private struct Candidate {
        public FragmentPool Pool;
        public Matrix4x4 Parent;
        public float Weight;
    }

    /// <summary>
    /// Once a pool's last chunk retires, the pool leaves livePools and frees a type slot.
    /// </summary>
    private void Retire(ref Chunk c) {
        c.Live = false;
        if (c.Pool != null)
            if (--c.Pool.Active == 0) livePools.Remove(c.Pool);
        c.Pool = null;
        Active--;
    }

    /// <summary>
    /// Resets the allowance even when nothing is live. A chunk ages only when dt is positive and
    /// retires before being advanced once Age reaches Life, and every surviving chunk is re-added
    /// to its DrawPool each frame.
    /// </summary>
    public void Update(float dt, HeightAt height) {
        allowance = FrameCap;
        if (Active == 0) return;
        Vector4 overBright = new(0f, 0f, Darken, 0f);
        for (int i = 0; i < chunks.Length; i++) {
            ref Chunk c = ref chunks[i];
            if (!c.Live) continue;
            if (dt > 0f) c.Age += dt;
            if (c.Age >= c.Life) { Retire(ref c); continue; }
            SolidDebris.Advance(ref c.Body, dt, height);
            Vector4 owner = c.Owner;
            // With 0.4 s of life left, alpha is 0.4.
            owner.w = Mathf.Min(1f, c.Life - c.Age); // fades out over its last second
            DrawPool pool = c.Pool.Pool;
            Matrix4x4 m = Matrix4x4.TRS(c.Body.Position, c.Body.Rotation, c.Body.Scale);
            pool.Add(ref m, ref owner, ref overBright);
        }
    }

    public void Clear() {
        for (int i = 0; i < chunks.Length; i++)
            if (chunks[i].Live) Retire(ref chunks[i]);
        // Retire has already brought Active down to zero; it is set again along with livePools as
        // a full reset.
        Active = 0;
        livePools.Clear();
    }

    /// <summary>
    /// After Dispose every cache is empty, so a later Burst prepares its rig again.
    /// </summary>
    public void Dispose() {
        Clear();
        foreach (Mesh m in meshes) if (m != null) DestructionSetting.Free(m);
        meshes.Clear();
        bySource.Clear();
        solidsBySource.Clear();
        bySolid.Clear();
        byRig.Clear();
        queue.Clear();
        queued.Clear();
        Prepared = 0;
    }

    /// <summary>
    /// Active counts this fragment's live chunks and is capped at PoolCap in Burst.
    /// </summary>
    private sealed class FragmentPool {
        public BuildingFragment Fragment;
        public DrawPool Pool;
        public int Active;
    }

    private sealed class SourceSolids {
        public List<List<BuildingFragments.Vertex>> Tris;
        public List<float> Area;
        public int Count => Tris.Count;
    }

    private sealed class SolidList {
        private readonly SourceSolids entry;
        public SolidList(SourceSolids entry) => this.entry = entry;
        public int Count => entry.Count;
        /// <summary>
        /// Bounds holds the solid's area from SourceSolids.
        /// </summary>
        public (float Bounds, List<BuildingFragments.Vertex> Tris) this[int i] => (entry.Area[i], entry.Tris[i]);
    }

    private struct Chunk {
        public bool Live;
        public DebrisBody Body;
        public float Age, Life;
        public Vector4 Owner;
        public FragmentPool Pool;
    }
}
