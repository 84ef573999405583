/*
 * Picks a point on a target's rendered surface for a shot or particle coming from a given
 * position, and keeps that point attached to the target as it moves. Static Samples and Build
 * reduce each mesh and submesh, once for the program's life, to 48 area-weighted triangles with
 * mesh-space normals. Per instance, PartsOf asks the visitor for a target's parts and caches them
 * until BeginFrame, which must run each frame so part matrices are re-read, and WorldOf moves a
 * part's samples to world space only when first read. Resolve chooses a sample that faces the
 * shooter and a random point inside its triangle; Follow re-projects a stored contact through the
 * current matrices, and Remove makes earlier contacts fail Follow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    // The render surface of a target, in world space, sampled once per mesh
    // *asset* and read back by every particle. A target's parts are many
    // pooled mesh instances; walking them per particle would cost a scene
    // pass times particles * parts, every frame. Each sample is one triangle
    // and one normal. A sample is an *area* element of surface, not a vertex.
    public sealed class SurfaceHits
    {
        /// <summary>
        /// Fixed sample count per mesh and submesh, regardless of triangle count; a mesh with fewer
        /// triangles repeats triangles across samples.
        /// </summary>
        public const int SamplesPerGeometry = 48;

        /// <summary>
        /// Floats per mesh-space sample: nine corner coordinates, then three for the unit normal.
        /// </summary>
        const int Stride = 12; // p0 p1 p2 n
        /// <summary>
        /// Fraction of the gap between nearest and farthest facing sample that still counts as
        /// near; see the limit computed in Resolve.
        /// </summary>
        const float NearBand = 0.25f;

        /// <summary>
        /// Fills the list with the render parts of entity id; ModelParts matches this shape.
        /// </summary>
        public delegate void PartVisitor(int id, List<SurfacePart> into);

        /// <summary>
        /// Mesh-space samples keyed by mesh and submesh, shared by every instance and never
        /// evicted; an empty array is cached for geometry that can't be sampled.
        /// </summary>
        static readonly Dictionary<(Mesh, int), float[]> samplesByGeometry =
            new Dictionary<(Mesh, int), float[]>();

        /// <summary>
        /// Scratch buffers filled by Build and read through Corners; their contents only mean
        /// something during one Build call.
        /// </summary>
        static readonly List<Vector3> scratchVertices = new List<Vector3>(1024);
        static readonly List<int> scratchIndices = new List<int>(4096);

        /// <summary>
        /// Source of a target's parts, called once per target per frame from PartsOf.
        /// </summary>
        readonly PartVisitor visit;
        /// <summary>
        /// Per-target counter bumped by Remove; a contact remembers the value it was made under,
        /// and Follow rejects it once they differ.
        /// </summary>
        readonly Dictionary<int, int> generations = new Dictionary<int, int>();

        /// <summary>
        /// Parts of each target already asked for this frame; emptied by BeginFrame and per id by
        /// Remove.
        /// </summary>
        readonly Dictionary<int, PartSet> cache = new Dictionary<int, PartSet>();
        /// <summary>
        /// Emptied PartSets kept for reuse, so their lists and world arrays are not reallocated
        /// every frame.
        /// </summary>
        readonly Stack<PartSet> spare = new Stack<PartSet>();

        /// <summary>
        /// Candidate part and sample indices for the random pick in Resolve, kept in step index by
        /// index.
        /// </summary>
        readonly List<int> pickParts = new List<int>(256);
        readonly List<int> pickSamples = new List<int>(256);

        /// <summary>
        /// Stream state for the per-instance Random, starting at 1 for every new instance.
        /// </summary>
        uint sequence = 1u;

        sealed class PartSet
        {
            // Built once per part per frame; the world samples are filled
            // only when a shot reads them.
            public readonly List<float[]> World = new List<float[]>(8);
            /// <summary>
            /// Index p in each of these lists describes the same part; World keeps its arrays
            /// across reuse while the other lists are cleared, so a stale World entry is either
            /// rewritten or reallocated by WorldOf.
            /// </summary>
            public readonly List<bool> WorldReady = new List<bool>(8);
            /// <summary>
            /// Inverse-transpose of each part matrix, used to carry normals so they stay
            /// perpendicular to the surface under non-uniform scale.
            /// </summary>
            public readonly List<Matrix4x4> NormalMatrix = new List<Matrix4x4>(8);
            public readonly List<SurfacePart> Parts = new List<SurfacePart>(8);
        }

        public SurfaceHits(PartVisitor visit)
        {
            this.visit = visit;
        }

        // The displayed model's rest-pose render pools, flattened to world
        // matrices. Hardpoints are excluded.
        public static void ModelParts(int id, List<SurfacePart> into)
        {
            // A missing record or model leaves the list unchanged, so the target has no parts and
            // Resolve returns false for it.
            EntityRecord rec;
            if (!CoreBridge.TryRecord(id, out rec)) return;
            var model = ModelLibrary.ForType(rec.Type);
            if (model == null) return;

            Matrix4x4 placement;
            // A structure is placed at the centre of its footprint rectangle; for example x0 = 4,
            // x1 = 5 puts it at x = 4.5.
            if (rec.Kind == EntityKind.Structure)
            {
                // Highest ground beneath the footprint, not the centre.
                int rot = TypeInfo.FootprintRot(rec.Type, rec.Rot, rec.BaseRot);
                Perimeter.Sim.TypeTables.FootprintRect(rec.Type,
                    Mathf.RoundToInt(rec.X), Mathf.RoundToInt(rec.Y), rot,
                    out int x0, out int x1, out int y0, out int y1);
                // Starting at float.MinValue lets the first cell's height win; the loops include
                // both ends of the rectangle.
                float ground = float.MinValue;
                for (int gy = y0; gy <= y1; gy++)
                    for (int gx = x0; gx <= x1; gx++)
                        ground = Mathf.Max(ground, World.HeightAt(gx, gy));
                placement = Matrix4x4.TRS(Coords.ToUnity((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, ground),
                                          Coords.RotToUnity(rot), Vector3.one);
            }
            else
            {
                // Non-structures sit on the height of the cell their floored position falls in.
                float ground = World.HeightAt(Mathf.Floor(rec.X), Mathf.Floor(rec.Y));
                placement = Matrix4x4.TRS(Coords.WorldToUnity(rec.X, ground, rec.Y),
                                          Coords.YawToUnity(rec.Rot), Vector3.one);
            }

            // Each pool's rest transform applies first, then the placement, so parts keep their
            // relative layout.
            foreach (var pool in model.pools)
            {
                // Pools without a mesh, hidden at rest, or of kind Glow add nothing to the
                // surface.
                if (pool.mesh == null || !pool.visibleAtRest || pool.kind == PoolKind.Glow) continue;
                into.Add(new SurfacePart
                {
                    Mesh = pool.mesh, Submesh = pool.submesh,
                    Matrix = placement * pool.restToModel,
                });
            }
        }

        /// <summary>
        /// Must run once per frame before any Resolve or Follow, or part matrices from an earlier
        /// frame are reused.
        /// </summary>
        public void BeginFrame()
        {
            foreach (var set in cache.Values)
            {
                set.Parts.Clear();
                set.WorldReady.Clear();
                set.NormalMatrix.Clear();
                spare.Push(set);
            }
            cache.Clear();
        }

        /// <summary>
        /// Drops the target's cached parts and bumps its generation, so contacts made before this
        /// call fail Follow.
        /// </summary>
        public void Remove(int id)
        {
            if (cache.TryGetValue(id, out var set))
            {
                cache.Remove(id);
                set.Parts.Clear();
                set.WorldReady.Clear();
                set.NormalMatrix.Clear();
                spare.Push(set);
            }
            // The first Remove of an unknown id sets its generation to 1.
            generations[id] = Generation(id) + 1;
        }

        int Generation(int id)
        {
            return generations.TryGetValue(id, out int generation) ? generation : 0;
        }

        /// <summary>
        /// Returns this frame's parts of a target, calling the visitor only on the first request
        /// per frame.
        /// </summary>
        PartSet PartsOf(int id)
        {
            if (cache.TryGetValue(id, out var cached)) return cached;

            // A reused set arrives with Parts, WorldReady and NormalMatrix empty, so the loop
            // below appends entries from index 0.
            var set = spare.Count > 0 ? spare.Pop() : new PartSet();
            // The visitor fills `into`; a pooled list keeps one warmed
            // allocation for the assembly's life.
            visit(id, set.Parts);
            for (int p = 0; p < set.Parts.Count; p++)
            {
                set.WorldReady.Add(false);
                // Computed once per part per frame and shared by WorldOf, Resolve and Follow.
                set.NormalMatrix.Add(set.Parts[p].Matrix.inverse.transpose);
                // World only grows; an existing slot is left for WorldOf to refill.
                if (set.World.Count <= p) set.World.Add(null);
            }

            cache[id] = set;
            return set;
        }

        // LCG, not System.Random: a fixed seed gives the same stream every run.
        static double Lcg(ref uint seed)
        {
            // One linear congruential step; uint arithmetic wraps modulo 2^32 in the default
            // unchecked context.
            seed = seed * 1664525u + 1013904223u;
            // Dividing by 2^32 maps the state into [0, 1), never reaching 1.
            return seed / 4294967296.0;
        }

        /// <summary>
        /// Builds on first request, then returns the same array for every later request for that
        /// geometry.
        /// </summary>
        public static float[] Samples(Mesh mesh, int submesh)
        {
            if (samplesByGeometry.TryGetValue((mesh, submesh), out var cached)) return cached;
            var built = Build(mesh, submesh);
            samplesByGeometry[(mesh, submesh)] = built;
            return built;
        }

        /// <summary>
        /// Returns an empty array for a null or unreadable mesh, an out-of-range submesh,
        /// non-triangle topology or no triangles.
        /// </summary>
        static float[] Build(Mesh mesh, int submesh)
        {
            if (mesh == null || !mesh.isReadable || submesh < 0 ||
                submesh >= mesh.subMeshCount || mesh.GetTopology(submesh) != MeshTopology.Triangles)
                return new float[0];

            mesh.GetVertices(scratchVertices);
            mesh.GetIndices(scratchIndices, submesh);
            // Index count divided by 3 with integer division, so trailing indices that don't form
            // a full triangle are ignored.
            int triangleCount = scratchIndices.Count / 3;
            if (triangleCount == 0) return new float[0];

            var samples = new float[SamplesPerGeometry * Stride];
            var running = new float[triangleCount];
            double total = 0;
            // running[t] is the cumulative doubled area up to and including triangle t, so it
            // never decreases, which the binary search below relies on.
            for (int t = 0; t < triangleCount; t++)
            {
                Corners(t, out Vector3 a, out Vector3 b, out Vector3 c);
                total += Cross(c - b, a - b).magnitude; // 2x area: the comparisons don't need the halving
                running[t] = (float)total;
            }

            // Fixed seed, so every mesh and every run draws the same offsets.
            uint seed = 0x9E3779B1u;
            for (int n = 0; n < SamplesPerGeometry; n++)
            {
                // Stratified: each of the 48 takes its own slice of the
                // cumulative area, so the set covers the mesh.
                double target = (n + Lcg(ref seed)) / SamplesPerGeometry * total;
                // Binary search for the first triangle whose cumulative area reaches the target;
                // larger triangles span wider ranges and are picked more often.
                int lo = 0, hi = triangleCount - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (running[mid] < target) lo = mid + 1; else hi = mid;
                }
                Corners(lo, out Vector3 p0, out Vector3 p1, out Vector3 p2);
                // Same corner order as the area sum; the normal's side follows the triangle's
                // winding.
                var normal = Cross(p2 - p1, p0 - p1).normalized;
                int i = n * Stride;
                samples[i] = p0.x; samples[i + 1] = p0.y; samples[i + 2] = p0.z;
                samples[i + 3] = p1.x; samples[i + 4] = p1.y; samples[i + 5] = p1.z;
                samples[i + 6] = p2.x; samples[i + 7] = p2.y; samples[i + 8] = p2.z;
                samples[i + 9] = normal.x; samples[i + 10] = normal.y; samples[i + 11] = normal.z;
            }
            return samples;
        }

        /// <summary>
        /// Reads triangle t from the scratch buffers Build has just filled.
        /// </summary>
        static void Corners(int t, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = scratchVertices[scratchIndices[t * 3]];
            b = scratchVertices[scratchIndices[t * 3 + 1]];
            c = scratchVertices[scratchIndices[t * 3 + 2]];
        }

        static Vector3 Cross(Vector3 u, Vector3 v) => Vector3.Cross(u, v);

        /// <summary>
        /// Fills a part's world array once per frame: six floats per sample, the transformed
        /// triangle centroid and the transformed normal.
        /// </summary>
        float[] WorldOf(PartSet set, int p)
        {
            if (set.WorldReady[p]) return set.World[p];
            var part = set.Parts[p];
            var geometry = Samples(part.Mesh, part.Submesh);
            // Always 48 for sampled geometry and 0 for geometry Build rejected, which yields an
            // empty world array.
            int triangleCount = geometry.Length / Stride;
            var world = set.World[p];
            // A reused array from another part is kept if its length matches, since every entry is
            // overwritten below.
            if (world == null || world.Length != triangleCount * 6)
            {
                world = new float[triangleCount * 6];
                set.World[p] = world;
            }

            var normalMatrix = set.NormalMatrix[p];
            for (int t = 0; t < triangleCount; t++)
            {
                int i = t * Stride;
                var point = part.Matrix.MultiplyPoint3x4(new Vector3(
                    (geometry[i] + geometry[i + 3] + geometry[i + 6]) / 3f,
                    (geometry[i + 1] + geometry[i + 4] + geometry[i + 7]) / 3f,
                    (geometry[i + 2] + geometry[i + 5] + geometry[i + 8]) / 3f));
                // Left unnormalised: Resolve only uses the sign of a dot product with it.
                var normal = normalMatrix.MultiplyVector(new Vector3(geometry[i + 9], geometry[i + 10], geometry[i + 11]));
                int w = t * 6;
                world[w] = point.x; world[w + 1] = point.y; world[w + 2] = point.z;
                world[w + 3] = normal.x; world[w + 4] = normal.y; world[w + 5] = normal.z;
            }

            set.WorldReady[p] = true;
            return world;
        }

        /// <summary>
        /// Draws from the instance's own stream, advanced by each pick and each point placement in
        /// Resolve.
        /// </summary>
        double Random()
        {
            return Lcg(ref sequence);
        }

        /// <summary>
        /// Resolves against all parts with no preferred point.
        /// </summary>
        public bool Resolve(int target, Vector3 from, out SurfaceContact hit)
        {
            return Resolve(target, from, false, default, -1, out hit);
        }

        // `onlyPart >= 0` restricts both passes to that part's samples,
        // which is what Recast needs. `hasPreferred` replaces "front" with
        // "nearest to the preferred point" on the same facing test: a recast
        // wants the surface the particle just touched. When no sample faces
        // the shooter, the last sample visited is used.
        public bool Resolve(int target, Vector3 from, bool hasPreferred, Vector3 preferred,
            int onlyPart, out SurfaceContact hit)
        {
            // Calls PartsOf and so starts the target's per-frame cache if nothing has yet.
            hit = default;
            var set = PartsOf(target);
            var parts = set.Parts;

            // Distances of the nearest and farthest facing sample centroids; nearest stays
            // infinite when none face.
            float nearest = float.PositiveInfinity;
            float farthest = 0f;
            int selectedPart = -1;
            int selectedSample = -1;
            float selectedD2 = float.PositiveInfinity;
            bool selectedFacing = false;
            // Fallback kept from every visited sample, facing or not.
            int lastPart = -1;
            int lastSample = -1;

            for (int p = 0; p < parts.Count; p++)
            {
                // With onlyPart set, world arrays of other parts are never built.
                if (onlyPart >= 0 && p != onlyPart) continue;
                var world = WorldOf(set, p);
                int worldCount = world.Length / 6;
                for (int s = 0; s < worldCount; s++)
                {
                    int w = s * 6;
                    float dx = from.x - world[w];
                    float dy = from.y - world[w + 1];
                    float dz = from.z - world[w + 2];
                    // Facing when the shooter lies on the side the normal points to; exactly zero
                    // counts as not facing.
                    bool facing = dx * world[w + 3] + dy * world[w + 4] + dz * world[w + 5] > 0f;
                    lastPart = p;
                    lastSample = s;
                    // With a preferred point every sample is a candidate: any facing sample beats
                    // a non-facing one, and within the same facing state the smaller squared
                    // distance to the preferred point wins.
                    if (hasPreferred)
                    {
                        float ex = world[w] - preferred.x, ey = world[w + 1] - preferred.y, ez = world[w + 2] - preferred.z;
                        float d2 = ex * ex + ey * ey + ez * ez;
                        // Strict less-than keeps the first of equally distant samples.
                        if ((facing && !selectedFacing) || (facing == selectedFacing && d2 < selectedD2))
                        {
                            selectedD2 = d2; selectedPart = p; selectedSample = s; selectedFacing = facing;
                        }
                        continue;
                    }
                    // Only the first pass without a preferred point ends here; its facing samples
                    // set the distance range.
                    if (!facing) continue;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (distance < nearest) nearest = distance;
                    if (distance > farthest) farthest = distance;
                }
            }

            // No sample faces the shooter, so the last sample visited is taken; with no samples at
            // all it stays -1 and Resolve returns false.
            if (!hasPreferred && float.IsPositiveInfinity(nearest))
            {
                selectedPart = lastPart; selectedSample = lastSample;
            }
            else if (!hasPreferred)
            {
                // Example: nearest 2 and farthest 10 give a limit of 2 + 8 * 0.25 = 4, so facing
                // samples at most 4 away qualify.
                float limit = nearest + (farthest - nearest) * NearBand;
                pickParts.Clear();
                pickSamples.Clear();
                for (int p = 0; p < parts.Count; p++)
                {
                    if (onlyPart >= 0 && p != onlyPart) continue;
                    var world = WorldOf(set, p);
                    int worldCount = world.Length / 6;
                    for (int s = 0; s < worldCount; s++)
                    {
                        int w = s * 6;
                        float dx = from.x - world[w];
                        float dy = from.y - world[w + 1];
                        float dz = from.z - world[w + 2];
                        // Repeats the first pass's facing test so the candidates are the facing
                        // samples inside the limit.
                        if (dx * world[w + 3] + dy * world[w + 4] + dz * world[w + 5] <= 0f) continue;
                        if (Mathf.Sqrt(dx * dx + dy * dy + dz * dz) > limit) continue;
                        pickParts.Add(p);
                        pickSamples.Add(s);
                    }
                }

                // Uniform pick over the candidates; with none, pick is 0 and both indices become
                // -1.
                int pick = (int)Math.Floor(Random() * pickParts.Count);
                selectedPart = pick < pickParts.Count ? pickParts[pick] : -1;
                selectedSample = pick < pickSamples.Count ? pickSamples[pick] : -1;
            }

            // Rejects an empty target, an empty candidate list and an onlyPart past the last part.
            if (selectedPart < 0 || selectedPart >= parts.Count || selectedSample < 0) return false;

            var part = parts[selectedPart];
            var source = Samples(part.Mesh, part.Submesh);
            int i = selectedSample * Stride;
            // Two uniform draws fold into a uniform point in the triangle: u = 0.7, v = 0.6 sum
            // past 1, become u = 0.3, v = 0.4, leaving weight 0.3 for the first corner.
            float u = (float)Random();
            float v = (float)Random();
            if (u + v > 1f) { u = 1f - u; v = 1f - v; }
            float wgt = 1f - u - v;
            var localPoint = new Vector3(
                source[i] * wgt + source[i + 3] * u + source[i + 6] * v,
                source[i + 1] * wgt + source[i + 4] * u + source[i + 7] * v,
                source[i + 2] * wgt + source[i + 5] * u + source[i + 8] * v);
            // Taken from the mesh-space sample, so Follow can recompute the world normal from it
            // alone.
            var localNormal = new Vector3(source[i + 9], source[i + 10], source[i + 11]);
            // Stores mesh-space point and normal together with the target's generation, so the
            // contact can be re-projected later through Follow.
            hit = new SurfaceContact
            {
                Valid = true,
                Target = target,
                Generation = Generation(target),
                Part = selectedPart,
                Mesh = part.Mesh,
                Submesh = part.Submesh,
                LocalPoint = localPoint,
                LocalNormal = localNormal,
                Point = part.Matrix.MultiplyPoint3x4(localPoint),
                Normal = set.NormalMatrix[selectedPart].MultiplyVector(localNormal).normalized,
            };
            return true;
        }

        /// <summary>
        /// Moves the contact to this frame, then resolves again on the same part only, preferring
        /// facing samples nearest the contact's current point; false if either step fails.
        /// </summary>
        public bool Recast(ref SurfaceContact hit, Vector3 from, out SurfaceContact front)
        {
            front = default;
            return Follow(ref hit) && Resolve(hit.Target, from, true, hit.Point, hit.Part, out front);
        }

        /// <summary>
        /// Updates the world point and normal from the stored mesh-space ones through this frame's
        /// matrix, so the contact moves with the part.
        /// </summary>
        public bool Follow(ref SurfaceContact hit)
        {
            // Fails for a default contact and for a target removed since the contact was made.
            if (!hit.Valid || hit.Generation != Generation(hit.Target)) return false;
            var set = PartsOf(hit.Target);
            if (hit.Part >= set.Parts.Count) return false;
            var part = set.Parts[hit.Part];
            // The part index must still name the same mesh and submesh; a target whose part list
            // changed order fails here.
            if (part.Mesh != hit.Mesh || part.Submesh != hit.Submesh) return false;
            hit.Point = part.Matrix.MultiplyPoint3x4(hit.LocalPoint);
            hit.Normal = set.NormalMatrix[hit.Part].MultiplyVector(hit.LocalNormal).normalized;
            return true;
        }
    }
}
