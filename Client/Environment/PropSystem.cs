/*
 * Turns a parsed props record into GPU draws and tracks crystal nodes against server state. Begin
 * or Init requests a scatter and tries to build, and each Draw retries until a result is ready;
 * Take builds from a result handed in directly. Build turns each kept pool into a mesh, a cached
 * material and a compute buffer of float4 rows, with a property block per chunk. Each Frame first
 * polls node states, rewriting the tint row of crystal instances whose spent state changed, then
 * draws every chunk whose sphere meets the camera frustum or the sun-aligned shadow box. Shutdown
 * releases GPU objects and clears tracking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Colyseus.Schema;
using Perimeter.Protocol;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The map's scattered props: every pool is one merged mesh drawn once per visible chunk, its
    /// instances read from a structured buffer the shader indexes. Crystal nodes the server reports
    /// as spent get their tint marked in that buffer.
    /// </summary>
    public sealed class PropSystem : IFrameSystem, IFrameSystemLoad
    {
        /// <summary>
        /// Loaded lazily in Begin or Take. MaterialFor builds materials from it, so one of those
        /// must run before Build.
        /// </summary>
        private Shader _shader;

        /// <summary>
        /// Static per-frame counters, reset at the start of every Draw call.
        /// </summary>
        public static int DrawnChunks;
        public static int DrawnInstances;
        private readonly List<Pool> _pools = new List<Pool>();
        /// <summary>
        /// Refilled from the camera on every Draw before culling.
        /// </summary>
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Materials keyed by cull mode and blend flags, shared by every pool that needs the same
        /// combination; destroyed in Shutdown.
        /// </summary>
        private readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();

        // The crystals on the map grid, one per cell, keyed as the server's node map keys them.
        private readonly List<Crystal> _crystals = new List<Crystal>(256);

        // map cell -> its crystal, and every crystal-pool instance standing in a tracked cell.
        private readonly Dictionary<int, int> _crystalByCell = new Dictionary<int, int>(256);
        /// <summary>
        /// Grows by doubling from 64; only the first _crystalInstanceCount entries are live.
        /// </summary>
        private CrystalInstance[] _crystalInstances = Array.Empty<CrystalInstance>();
        private int _crystalInstanceCount;
        /// <summary>
        /// A one-element array reused for every tint upload, so PollSpent does not allocate per
        /// change.
        /// </summary>
        private readonly Vector4[] _tintRow = new Vector4[1];

        // The server's node states are polled at most once every SpentPollS seconds.
        private const float SpentPollS = 0.2f;
        /// <summary>
        /// Accumulates frame time and resets to zero on each poll, so any time over the period is
        /// dropped.
        /// </summary>
        private float _spentClock;
        /// <summary>
        /// The number of tracked crystals found spent at the last poll.
        /// </summary>
        public static int SpentCrystals;
        private int _seed;
        private int _players;
        /// <summary>
        /// Set at the start of Build, so it also stops retries when the result carried no data.
        /// </summary>
        private bool _built;

        // Whether instances standing in commander zones are cleared when the pools are built.
        private bool _commanderZones = true;

        public int Order => 120;
        public string Stage => "uploads";

        /// <summary>Loaded once the props are built, or while no seed is set.</summary>
        public bool Loaded => _built || _seed <= 0;

        /// <summary>
        /// Resets the build state. With no map the seed stays 0, which makes Loaded true without
        /// building anything.
        /// </summary>
        public void Init()
        {
            _built = false;
            _seed = 0;
            if (World.Map == null)
            {
                return;
            }
            // Seed and players come from the map, and commander-zone clearing is always on here.
            Begin(World.Map.Seed, World.Map.Players, commanderZones: true);
        }

        /// <summary>
        /// Reads World.Map.Type, so a map must be set before this is called. TryBuild may build
        /// right away if the scatter is already available.
        /// </summary>
        public void Begin(int seed, int players, bool commanderZones)
        {
            _built = false;
            _seed = seed;
            _players = players;
            _commanderZones = commanderZones;
            if (_shader == null)
            {
                _shader = EnvironmentState.LoadShader("Prop");
            }
            PropScatter.Request(_seed, _players, World.Map.Type);
            TryBuild();
        }

        /// <summary>
        /// Does nothing once built or while the scatter for the current seed and player count is
        /// not yet ready. Draw calls it every frame until it succeeds.
        /// </summary>
        private void TryBuild()
        {
            if (_built)
            {
                return;
            }
            var result = PropScatter.TryGet(_seed, _players);
            if (result == null)
            {
                return;
            }
            Build(result);
        }

        /// <summary>
        /// Builds straight from a result it is given, taking the seed and players from that result
        /// and skipping the request. Ignored once built or when the result is null.
        /// </summary>
        public void Take(PropScatter.Result result, bool commanderZones)
        {
            if (_built || result == null)
            {
                return;
            }
            _seed = result.Seed;
            _players = result.Players;
            _commanderZones = commanderZones;
            if (_shader == null)
            {
                _shader = EnvironmentState.LoadShader("Prop");
            }
            Build(result);
        }

        /// <summary>
        /// Marking as built first means a result with no data still counts as built, with no pools,
        /// and is never retried.
        /// </summary>
        private void Build(PropScatter.Result result)
        {
            _built = true;
            if (result.Data == null)
            {
                return;
            }
            var watch = Stopwatch.StartNew();
            GroundData ground = result.Ground;
            foreach (PropData.Pool pool in result.Data.Pools)
            {
                // Pools the ground reports as patches are skipped entirely: they get no mesh, no
                // buffer and no draws.
                if (ground != null && ground.IsPatch(pool.Name))
                {
                    continue;
                }
                // Scatter pools are cleared off commander floors, every other pool off the vent
                // cut-outs.
                if (_commanderZones)
                {
                    if (pool.Name.StartsWith("scatter ", StringComparison.Ordinal))
                    {
                        // Cleared instances stay in the buffer and in the counts; they are only
                        // zeroed.
                        ClearCommanderFloor(pool, CommanderZones.IsFloor);
                    }
                    else
                    {
                        ClearCommanderFloor(pool, CommanderZones.IsVentCutOut);
                    }
                }
                _pools.Add(Build(pool));
            }
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "Environment: props {0} pools, {1} chunks, {2} instances, upload {3:F1} ms",
                result.Data.Pools.Length, result.Data.Chunks, result.Data.Instances,
                watch.Elapsed.TotalMilliseconds));
            LoadMarks.Mark("propsBuilt");
        }

        // Zeroes the 3x3 part of every instance whose cell is cleared; a zero 3x3 draws nothing.
        private static void ClearCommanderFloor(PropData.Pool data, Func<int, int, bool> cleared)
        {
            if (CommanderZones.All.Count == 0)
            {
                return;
            }
            const int floats = PropData.FloatsPerInstance;
            for (int n = 0; n < data.InstanceCount; n++)
            {
                int at = n * floats;
                // Float 3 is row 0's translation, negated by the parse mirror, so it is negated
                // back; float 11 is row 2's translation. For example, a stored -12.4 becomes 12.4,
                // which floors to cell 12.
                int cx = Mathf.FloorToInt(-data.Instances[at + 3]);
                int cy = Mathf.FloorToInt(data.Instances[at + 11]);
                if (!cleared(cx, cy))
                {
                    continue;
                }
                // Only the 3x3 part is zeroed; translation and tint stay, so InstanceCell can
                // still read the cell but reports the instance as cleared.
                for (int row = 0; row < 3; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        data.Instances[at + row * 4 + column] = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the GPU side of one pool: a property block per chunk, an uploaded mesh, one or
        /// two materials, and a compute buffer shared by all chunks.
        /// </summary>
        private Pool Build(PropData.Pool data)
        {
            var pool = new Pool
            {
                Name = data.Name,
                CastShadow = data.CastShadow,
                DoubleSided = data.DoubleSided,
                Transparent = data.Transparent,
                Always = data.Always,
                MaxViewHeight = data.MaxViewHeight
            };

            // What differs per chunk - where its instances start in the buffer - and the pool's
            // look go in a property block per chunk.
            Vector3 look = Look(data.Name);
            foreach (PropData.Chunk chunk in data.Chunks)
            {
                var props = new MaterialPropertyBlock();
                // The chunk's first instance, counted in instances; each chunk draws only Count
                // instances from this offset.
                props.SetInt("_PropBase", chunk.Base);
                // Opaque pools always get 1, whatever opacity the record holds.
                props.SetFloat("_PropOpacity", data.Transparent ? data.Opacity : 1f);
                props.SetFloat("_MossTop", look.x);
                props.SetFloat("_Contact", look.y);
                props.SetFloat("_ContactHeight", look.z);
                props.SetFloat("_Look", NodeLook(data.Name));
                pool.Chunks.Add(new Chunk
                {
                    Bounds = chunk.Bounds,
                    SphereCenter = chunk.SphereCenter,
                    SphereRadius = chunk.SphereRadius,
                    Count = chunk.Count,
                    Props = props
                });
            }

            // Positions, normals and colours, already mirrored and wound right by the record.
            var mesh = new Mesh { name = "PerimeterProp " + data.Name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(data.Positions);
            mesh.SetNormals(data.Normals);
            mesh.SetColors(data.Colors);
            // Bounds are not calculated here because they are replaced just below.
            mesh.SetIndices(data.Indices, MeshTopology.Triangles, 0, false);

            // The instances place the mesh anywhere, so its bounds cover everything.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            // Passing true drops the CPU-side copy and makes the mesh no longer readable from
            // script.
            mesh.UploadMeshData(true);
            pool.Mesh = mesh;

            if (data.Transparent && data.DoubleSided)
            {
                // A transparent double-sided pool draws its back faces first, then its front faces.
                pool.BackMaterial = MaterialFor(CullMode.Front, data.Transparent, data.Additive, data.Unlit);
                pool.Material = MaterialFor(CullMode.Back, data.Transparent, data.Additive, data.Unlit);
            }
            else
            {
                // An opaque double-sided pool needs only one pass, with culling off.
                pool.Material = MaterialFor(data.DoubleSided ? CullMode.Off : CullMode.Back,
                    data.Transparent, data.Additive, data.Unlit);
            }

            // The instances as float4 rows, one structured buffer per pool.
            if (data.InstanceCount > 0)
            {
                // Each instance is five float4 elements; for example, 100 instances make a buffer
                // of 500 elements.
                pool.Buffer = new ComputeBuffer(data.InstanceCount * PropData.FloatsPerInstance / 4,
                    sizeof(float) * 4);
                pool.Buffer.SetData(data.Instances);
                foreach (Chunk chunk in pool.Chunks)
                {
                    chunk.Props.SetBuffer("_PropInstances", pool.Buffer);
                }
                // Crystal pools track their instances, so a spent node can be tinted.
                if (NodeLook(data.Name) >= 2f)
                {
                    TrackCrystals(pool, data);
                }
            }

            return pool;
        }

        /// <summary>The map cell an instance stands in, read across the east-west mirror, or false
        /// for a cleared instance.</summary>
        public static bool InstanceCell(float[] instances, int n, out int x, out int y)
        {
            int at = n * PropData.FloatsPerInstance;
            x = Mathf.FloorToInt(-instances[at + 3]);
            y = Mathf.FloorToInt(instances[at + 11]);
            return instances[at] != 0f || instances[at + 1] != 0f || instances[at + 2] != 0f;
        }

        // Every instance standing on the map grid joins the crystal of its cell, together with its
        // pool, its index and its tint.
        private void TrackCrystals(Pool pool, PropData.Pool data)
        {
            // With no map, or a size of zero, nothing is tracked and PollSpent stays idle.
            int size = World.Map?.Size ?? 0;
            if (size <= 0)
            {
                return;
            }
            const int floats = PropData.FloatsPerInstance;
            for (int n = 0; n < data.InstanceCount; n++)
            {
                if (!InstanceCell(data.Instances, n, out int x, out int y) || x < 0 || y < 0 || x >= size || y >= size)
                {
                    continue;
                }
                // The cell index is row-major. For example, with size 64, x 5 and y 3 it is 197,
                // and the key is "197".
                int cell = y * size + x;
                // Instances from several crystal pools in the same cell share one Crystal entry,
                // so they change together.
                if (!_crystalByCell.TryGetValue(cell, out int crystal))
                {
                    crystal = _crystals.Count;
                    _crystals.Add(new Crystal { Key = cell.ToString(CultureInfo.InvariantCulture) });
                    _crystalByCell.Add(cell, crystal);
                }
                if (_crystalInstanceCount == _crystalInstances.Length)
                {
                    // Capacity goes 0, 64, 128 and so on.
                    Array.Resize(ref _crystalInstances, Math.Max(64, _crystalInstanceCount * 2));
                }
                // Float 12 starts the tint row, the fourth float4 of the instance.
                int t = n * floats + 12;
                _crystalInstances[_crystalInstanceCount++] = new CrystalInstance
                {
                    Pool = pool,
                    Index = n,
                    Tint = new Vector3(data.Instances[t], data.Instances[t + 1], data.Instances[t + 2]),
                    Crystal = crystal
                };
            }
        }

        /// <summary>
        /// Reads the server's node states at most once per period and uploads a tint row only for
        /// instances whose spent state changed.
        /// </summary>
        private void PollSpent(float dt)
        {
            if (_crystals.Count == 0)
            {
                return;
            }
            _spentClock += dt;
            if (_spentClock < SpentPollS)
            {
                return;
            }
            _spentClock = 0f;
            // With no session or no state, the clock is still reset and nothing changes.
            MapSchema<NodeState> nodes = GameSession.Current?.State?.nodes;
            if (nodes == null)
            {
                return;
            }
            int spentCount = 0;
            for (int n = 0; n < _crystals.Count; n++)
            {
                Crystal c = _crystals[n];
                // A node missing from the map counts as not spent; a node with remaining at or
                // below zero is spent.
                c.Spent = nodes.TryGetValue(c.Key, out NodeState node) && node != null && node.remaining <= 0;
                if (c.Spent)
                {
                    spentCount++;
                }
            }
            SpentCrystals = spentCount;
            // Rewrite the tint row of every instance whose crystal changed state.
            for (int n = 0; n < _crystalInstanceCount; n++)
            {
                // Taken by reference so the updated Spent value is written back into the array.
                ref CrystalInstance instance = ref _crystalInstances[n];
                bool spent = _crystals[instance.Crystal].Spent;
                // CrystalInstance.Spent starts false, matching the zero pad from parsing, so
                // nothing is uploaded until a crystal first turns spent.
                if (spent == instance.Spent)
                {
                    continue;
                }
                instance.Spent = spent;
                _tintRow[0] = new Vector4(instance.Tint.x, instance.Tint.y, instance.Tint.z, spent ? 1f : 0f);
                // The element offset is Index*5 + 3, the tint row; for example, instance 7 writes
                // element 38. The w value of 1 or 0 carries the spent state.
                instance.Pool.Buffer.SetData(_tintRow, 0, instance.Index * (PropData.FloatsPerInstance / 4) + 3, 1);
            }
        }

        // The pool's moss top, contact strength and contact height for the shader.
        private static Vector3 Look(string pool)
        {
            if (pool.StartsWith("scatter rocks", StringComparison.Ordinal)
                || pool.StartsWith("scatter pebbles", StringComparison.Ordinal))
            {
                return new Vector3(0.45f, 0.75f, 0.22f);
            }
            if (pool.StartsWith("scatter shrubs", StringComparison.Ordinal))
            {
                return new Vector3(0f, 0.7f, 0.24f);
            }
            if (pool.StartsWith("scatter moss", StringComparison.Ordinal)
                || pool.StartsWith("scatter heather", StringComparison.Ordinal))
            {
                return new Vector3(0f, 0.5f, 0.15f);
            }
            if (pool.StartsWith("scatter reeds", StringComparison.Ordinal)
                || pool.StartsWith("scatter tufts", StringComparison.Ordinal))
            {
                return new Vector3(0f, 0.7f, 0.12f);
            }
            return new Vector3(0f, 0.5f, 0.16f);
        }

        // The node pools' code for the shader; every other pool is 0.
        private static float NodeLook(string pool)
        {
            switch (pool)
            {
                case "ore node rocks":
                    return 1f;
                case "crystal node clusters":
                    return 2f;
                case "crystal node glow":
                    return 3f;
                case "crystal node beams":
                    return 4f;
            }
            return 0f;
        }

        private Material MaterialFor(CullMode cull, bool transparent, bool additive, bool unlit)
        {
            // Off, Front and Back (0 to 2) fit in the low two bits, with the flags above them. For
            // example, Back, transparent and additive gives 2|4|8 = 14.
            int key = (int)cull | (transparent ? 4 : 0) | (additive ? 8 : 0) | (unlit ? 16 : 0);
            if (_materials.TryGetValue(key, out Material material))
            {
                return material;
            }
            material = new Material(_shader) { name = "PerimeterProp" + key };
            material.SetFloat("_Cull", (float)cull);
            material.SetFloat("_Unlit", unlit ? 1f : 0f);
            // Opaque materials keep the shader's default blend and depth-write values.
            if (transparent)
            {
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
                material.SetFloat("_ZWrite", 0f);
                material.renderQueue = (int)RenderQueue.Transparent;
            }
            _materials.Add(key, material);
            return material;
        }

        /// <summary>
        /// Rejects a sphere only when it lies wholly behind one of the six planes, so spheres that
        /// straddle the frustum are kept.
        /// </summary>
        private bool SphereInPlanes(Vector3 c, float radius)
        {
            for (int i = 0; i < 6; i++)
            {
                if (_planes[i].GetDistanceToPoint(c) < -radius)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The same extent as the mesh bounds, used for Always pools so they are never culled.
        /// </summary>
        private static readonly Bounds Everywhere = new Bounds(Vector3.zero, Vector3.one * 100000f);

        /// <summary>
        /// Tests only the two axes across the sun, so the box has no limit along the sun direction
        /// and covers casters at any height above the focus.
        /// </summary>
        private static bool SphereInShadowBox(Vector3 c, float radius,
            Vector3 center, Vector3 right, Vector3 up, float r)
        {
            Vector3 d = c - center;
            return Mathf.Abs(Vector3.Dot(d, right)) <= r + radius
                && Mathf.Abs(Vector3.Dot(d, up)) <= r + radius;
        }

        // Whether the corners of a bounds, projected across the sun, reach the box of half-size r.
        private static bool InShadowBox(in Bounds b, Vector3 center, Vector3 right, Vector3 up, float r)
        {
            Vector3 lo = b.min, hi = b.max;
            float minRight = float.MaxValue, maxRight = float.MinValue;
            float minUp = float.MaxValue, maxUp = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y,
                    (i & 4) == 0 ? lo.z : hi.z) - center;
                float x = Vector3.Dot(corner, right), y = Vector3.Dot(corner, up);
                if (x < minRight) minRight = x;
                if (x > maxRight) maxRight = x;
                if (y < minUp) minUp = y;
                if (y > maxUp) maxUp = y;
            }
            return maxRight >= -r && minRight <= r && maxUp >= -r && minUp <= r;
        }

        public void Frame(float dt)
        {
            PollSpent(dt);
            // Polling comes first, so tint changes reach the buffer before this frame's draws.
            this.Draw(World.Camera, World.ViewHeight, World.Focus, EnvironmentState.Field, RenderSettings.sun);
        }

        /// <summary>
        /// Draws the props for a camera. <paramref name="field"/> gives the ground height at the
        /// focus, where the shadow box is centred.
        /// </summary>
        public void Draw(Camera camera, float viewHeight, Vector2 focus, TerrainField field, Light sun)
        {
                DrawnChunks = 0;
                DrawnInstances = 0;
                if (!_built)
                {
                    // Build as soon as the scatter is ready.
                    TryBuild();
                }
                if (camera == null || _pools.Count == 0)
                {
                    return;
                }

                // A chunk is drawn when its sphere meets the camera frustum, or, for shadow
                // casters, the box across the sun around the focus.
                GeometryUtility.CalculateFrustumPlanes(camera, _planes);
                // Without a sun the shadow box is built around a straight-down direction.
                Vector3 toward = sun != null ? sun.transform.forward : Vector3.down;
                Vector3 sunRight = Vector3.Cross(Vector3.up, toward).normalized;
                Vector3 sunUp = Vector3.Cross(toward, sunRight);
                // Without a field the box centre sits at height 0.
                float focusHeight = field != null ? field.SurfaceHeight(focus.x, focus.y) : 0f;
                Vector3 shadowCenter = Coords.WorldToUnity(focus.x, focusHeight, focus.y);
                // For example, a view height of 50 gives a half-size of 48.
                float shadowRadius = 0.8f * viewHeight + 8f;
                foreach (Pool pool in _pools)
                {
                    if (pool.Buffer == null)
                    {
                        continue;
                    }
                    // A MaxViewHeight of zero or less never hides the pool.
                    if (pool.MaxViewHeight > 0f && viewHeight > pool.MaxViewHeight)
                    {
                        continue;
                    }
                    foreach (Chunk chunk in pool.Chunks)
                    {
                        // Always pools skip both culling tests and are treated as visible, and as
                        // shadow-casting when CastShadow is set.
                        bool inFrustum = pool.Always || SphereInPlanes(chunk.SphereCenter, chunk.SphereRadius);
                        bool inShadowReach = pool.CastShadow && (pool.Always
                            || SphereInShadowBox(chunk.SphereCenter, chunk.SphereRadius,
                                shadowCenter, sunRight, sunUp, shadowRadius));
                        if (!inFrustum && !inShadowReach)
                        {
                            continue;
                        }
                        // A chunk only in shadow reach gets ShadowsOnly, in both gets On, and only
                        // in view gets Off.
                        var shadowMode = !inShadowReach
                            ? ShadowCastingMode.Off
                            : inFrustum ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly;
                        // The back-face pass draws only when the chunk is visible and never casts
                        // shadows; the front pass carries the shadow mode.
                        if (pool.BackMaterial != null && inFrustum)
                        {
                            Draw(pool, chunk, pool.BackMaterial, camera, ShadowCastingMode.Off);
                        }
                        Draw(pool, chunk, pool.Material, camera, shadowMode);
                        // A chunk drawn in two passes still counts once.
                        DrawnChunks++;
                        DrawnInstances += chunk.Count;
                    }
                }
        }

        private static void Draw(Pool pool, Chunk chunk, Material material, Camera camera,
            ShadowCastingMode shadowMode)
        {
            var rp = new RenderParams(material)
            {
                camera = camera,
                worldBounds = pool.Always ? Everywhere : new Bounds(chunk.SphereCenter,
                    Vector3.one * (2f * chunk.SphereRadius)),
                matProps = chunk.Props,
                shadowCastingMode = shadowMode,
                receiveShadows = true
            };
            // Draws chunk.Count instances of submesh 0, and the property block's _PropBase picks
            // the chunk's slice.
            Graphics.RenderMeshPrimitives(in rp, pool.Mesh, 0, chunk.Count);
            DrawAudit.Note(in rp, pool.Mesh, 0, chunk.Count, "primitives", pool.Name);
        }

        /// <summary>
        /// Releases buffers, meshes and materials and clears all tracking, so a later Begin or Take
        /// can build again.
        /// </summary>
        public void Shutdown()
        {
            foreach (Pool pool in _pools)
            {
                pool.Buffer?.Release();
                if (pool.Mesh != null)
                {
                    Object.Destroy(pool.Mesh);
                }
            }
            _pools.Clear();
            _crystals.Clear();
            _crystalByCell.Clear();
            // Clears the live entries so they no longer hold references to released pools.
            Array.Clear(_crystalInstances, 0, _crystalInstanceCount);
            _crystalInstanceCount = 0;
            SpentCrystals = 0;
            _built = false;
            foreach (Material material in _materials.Values)
            {
                Object.Destroy(material);
            }
            _materials.Clear();
        }

        /// <summary>
        /// One pool's GPU objects and draw flags.
        /// </summary>
        private sealed class Pool
        {
            public string Name;
            public Mesh Mesh;
            public bool CastShadow;
            public bool Transparent, DoubleSided;
            public bool Always;
            public float MaxViewHeight;
            public Material Material, BackMaterial;
            public ComputeBuffer Buffer;
            public readonly List<Chunk> Chunks = new List<Chunk>();
        }

        private sealed class Chunk
        {
            public Bounds Bounds;
            public Vector3 SphereCenter;
            public float SphereRadius;
            public int Count;
            /// <summary>
            /// Holds this chunk's _PropBase, the look values and the pool's shared buffer.
            /// </summary>
            public MaterialPropertyBlock Props;
        }

        // A crystal node: its key in the server's node map and whether it is spent.
        private sealed class Crystal
        {
            public string Key;
            public bool Spent;
        }

        // One instance of a crystal: which pool holds it and which of that pool's instances, its
        // starting tint (from the record), which crystal it belongs to.
        private struct CrystalInstance
        {
            public Pool Pool;
            public int Index;
            public Vector3 Tint;
            public int Crystal;
            /// <summary>
            /// The spent state last uploaded for this instance.
            /// </summary>
            public bool Spent;
        }
    }
}
