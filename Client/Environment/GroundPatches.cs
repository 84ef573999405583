/*
 * Builds renderable meshes for the shared ground patches once the terrain's replacement ground
 * exists, then keeps substrate sites carved and uncovered in step with the published discovery
 * progress. Init resets the per-match state and creates a root object. Frame waits until both the
 * terrain and the scattered ground data are ready, calls Build once, and then reads the packed
 * discovery string every PollSeconds. Excavate turns that progress into a key of snapped dig
 * lengths and, only when the key changes, rebuilds the reveal coverage, lowers the dig vertices
 * through the terrain, rewrites each substrate reveal texture and re-drapes those patch meshes.
 * Shutdown destroys every Unity object the class created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Environment
{
    // The ground patches (titanium contacts, substrate sites, the geothermal
    // floor) drawn from the shared patch list. Substrate sites are uncovered
    // and carved into the terrain as the published discovery progress of
    // their branches advances.
    public sealed class GroundPatches : IFrameSystem, IFrameSystemLoad
    {
        // Client-only tones for camera readability; fog still attenuates them.
        private const float FogResourceStrength = 0.5f;
        // Small lift keeping a patch above the surface it follows.
        private const float PatchLift = 0.012f;
        /// <summary>
        /// Patch names that start with this prefix mark substrate patches, and the rest of the name
        /// is parsed as the site id.
        /// </summary>
        private const string SubstratePrefix = "Substrate terrain patch ";
        private const float DigStep = 0.5f;   // matches the simulation advance
        /// <summary>
        /// Seconds between reads of the published discovery string.
        /// </summary>
        private const float PollSeconds = 0.25f;

        /// <summary>
        /// Every built patch; substrate patches among them carry a SiteId of 0 or more and are
        /// updated by Excavate.
        /// </summary>
        private readonly List<Drawn> _drawn = new List<Drawn>();
        private readonly List<Site> _sites = new List<Site>();
        /// <summary>
        /// Every mesh, material and texture created here is registered so that Shutdown can destroy
        /// it.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly SubstrateDiscoveryView _discovery = new SubstrateDiscoveryView();
        /// <summary>
        /// Reused to build the progress key without allocating a new builder on each poll.
        /// </summary>
        private readonly StringBuilder _key = new StringBuilder();
        /// <summary>
        /// Column, row and new height for each vertex whose cut changed in this pass, handed to the
        /// terrain in one call.
        /// </summary>
        private readonly List<(int i, int j, float height)> _edits =
            new List<(int, int, float)>();

        private GameObject _root;
        private Texture2D _reflection;
        private bool _built;
        private int _seed;
        private int _players;
        /// <summary>
        /// Last packed discovery string that was read; it is compared with _lastKey so that
        /// unchanged publishes are skipped.
        /// </summary>
        private string _lastPacked;
        private string _lastKey;
        private float _poll;

        // Revealed coverage per heightmap vertex (0 covered, 1 exposed), rebuilt
        // from scratch off the authored branches whenever the published
        // progress changes.
        private float[] _revealed;
        /// <summary>
        /// Depth currently applied at each vertex, so that Excavate writes only the vertices whose
        /// target has changed.
        /// </summary>
        private float[] _cut;
        /// <summary>
        /// Vertices touching a zone floor; they are excluded from the dig list.
        /// </summary>
        private bool[] _onPlates;
        /// <summary>
        /// Vertices per side of the heightmap, which is the field size plus one.
        /// </summary>
        private int _verts;
        /// <summary>
        /// These three arrays run in parallel: the index of a vertex that may be dug, its height
        /// when excavation was prepared, and its full carved depth.
        /// </summary>
        private int[] _digIndex;
        private float[] _digBase;
        private float[] _digDepth;

        public int Order => 118;
        public string Stage => "uploads";

        /// <summary>
        /// Reports ready once the patches are built or when there is no map seed. Otherwise it
        /// waits for the scatter data, then reports ready if that data has no ground, if there is
        /// no terrain, or if the terrain has loaded without web ground.
        /// </summary>
        public bool Loaded
        {
            get
            {
                if (_built || _seed <= 0) return true;
                var scatter = PropScatter.TryGet(_seed, _players);
                if (scatter == null) return false;
                var terrain = TerrainSystem.Active;
                return scatter.Ground == null || terrain == null || terrain.Loaded && !terrain.WebGround;
            }
        }

        /// <summary>
        /// Clearing _lastKey and _lastPacked makes the first poll of a new match excavate even when
        /// its discovery string equals the previous match's.
        /// </summary>
        public void Init()
        {
            // Per-match state must not leak into the next match while the other
            // frame systems are still alive, or nothing rebuilds.
            _built = false;
            _seed = 0;
            _lastPacked = null;
            _lastKey = null;
            // With no map, _seed stays 0 and Loaded reports true at once.
            if (World.Map == null) return;

            _seed = World.Map.Seed;
            _players = World.Map.Players;

            _root = new GameObject("GroundPatches");
            // The root survives scene loads and is destroyed only in Shutdown.
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }

        public void Frame(float dt)
        {
            if (!_built)
            {
                // Wait for the terrain's replacement so the patches land on the
                // shaped shelves rather than on the sim field's faceted ground.
                var terrain = TerrainSystem.Active;
                var ground = PropScatter.TryGet(_seed, _players)?.Ground;
                // Build runs only after the terrain is active with web ground and the scattered
                // ground data is available; until then each frame returns here.
                if (terrain == null || ground == null || !terrain.WebGround) return;
                _built = true;
                Build(ground);
            }

            // Build zeroes _poll, so the first progress read happens in the same frame as the
            // build. With no substrate sites, polling never runs.
            _poll -= dt;
            if (_poll > 0f || _sites.Count == 0) return;
            _poll = PollSeconds;

            var packed = GameSession.Current?.State?.substrateDiscovery;
            // A repeated string is ignored only after one excavation has run, because _lastKey
            // stays null until then.
            if (packed == _lastPacked && _lastKey != null) return;
            _lastPacked = packed;
            // An unreadable progress string clears the view, so every branch reads as zero
            // progress and the sites are covered again.
            if (!_discovery.Read(packed ?? ""))
                _discovery.Clear();
            Excavate();
        }

        public void Shutdown()
        {
            foreach (var o in _owned)
                if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
            _drawn.Clear();
            _sites.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        private void Build(GroundData ground)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();

            _reflection = MineralReflection();
            _owned.Add(_reflection);

            var shader = EnvironmentState.LoadShader("GroundPatch");

            foreach (var data in ground.Patches)
            {
                // A geothermal patch centred over the vent cut-out is not drawn here.
                if (OnZoneVent(data)) continue; // the vent's cut read stays local
                _drawn.Add(BuildPatch(data, shader));
            }

            foreach (var data in ground.Sites)
            {
                var site = new Site { Data = data };
                // Distances accumulate arc length along the branch. For points (0,0), (3,4) and
                // (3,5) they are 0, 5 and 6, and Length is 6.
                foreach (var points in data.Branches)
                {
                    var b = new Branch { Points = points, Distances = new float[points.Length] };
                    for (int i = 1; i < points.Length; i++)
                        b.Distances[i] = b.Distances[i - 1]
                            + Vector2.Distance(points[i], points[i - 1]);
                    // A branch with no points gets length 0, so it never cuts or reveals.
                    b.Length = points.Length == 0 ? 0f : b.Distances[points.Length - 1];
                    site.Branches.Add(b);
                }
                _sites.Add(site);
            }

            // Runs after the site list is filled, because the dig mask is stamped from these
            // branches.
            PrepareExcavation();
            _poll = 0f;

            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "Environment: ground patches {0}, substrate sites {1}, dig vertices {2}, upload {3:F1} ms",
                _drawn.Count, _sites.Count, _digIndex.Length, clock.Elapsed.TotalMilliseconds));
            LoadMarks.Mark("patchesBuilt");
        }

        private Drawn BuildPatch(GroundData.Patch data, Shader shader)
        {
            // Positions and normals arrive as flat xyz triples and UVs as pairs.
            int vertexCount = data.Positions.Length / 3;
            var positions = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            for (int j = 0; j < vertexCount; j++)
            {
                // X is negated for both positions and normals, mirroring the patch across the x
                // axis.
                positions[j] = new Vector3(-data.Positions[j * 3], data.Positions[j * 3 + 1], data.Positions[j * 3 + 2]);
                normals[j] = new Vector3(-data.Normals[j * 3], data.Normals[j * 3 + 1], data.Normals[j * 3 + 2]);
                uvs[j] = new Vector2(data.Uvs[j * 2], data.Uvs[j * 2 + 1]);
            }

            // Mirroring along x reverses handedness, so the upward faces wind
            // clockwise from above and back-face culling would hide them.
            var indices = (int[])data.Indices.Clone();
            for (int j = 0; j + 2 < indices.Length; j += 3)
                (indices[j + 1], indices[j + 2]) = (indices[j + 2], indices[j + 1]);

            var mesh = new Mesh();
            mesh.name = "PerimeterPatch " + data.Name;
            // 16-bit indices cannot address more than 65535 vertices, so larger patches switch to
            // 32-bit.
            mesh.indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, true);
            _owned.Add(mesh);

            // The two contact masks bed the ingress plate deeper so the alpha-clip
            // cutout never leaves its self-shadowed edge readable as a thin line.
            bool bedPlate = data.Name == "Titanium base contact"
                || data.Name == "Titanium primary contact";

            var material = new Material(shader);
            material.name = "PerimeterPatch " + data.Name;
            // Queue order follows the patch's RenderOrder; substrate patches are moved to the
            // fixed queue on the next line.
            material.renderQueue = 3000 + data.RenderOrder;
            if (data.Name.StartsWith(SubstratePrefix, StringComparison.Ordinal))
                material.renderQueue = 2989; // reveal mask selects hidden rows
            _owned.Add(material);
            // The colour map is sampled as sRGB and the surface map as linear data, both with 8x
            // anisotropic filtering.
            material.SetTexture("_Map", Texture(data.Map, true, TextureWrapMode.Clamp, 8));
            if (data.Surface != null)
            {
                material.SetTexture("_Surface", Texture(data.Surface, false, TextureWrapMode.Clamp, 8));
                material.SetFloat("_HasSurface", 1f);
            }
            material.SetTexture("_Reflection", _reflection);
            material.SetFloat("_Opacity", data.Opacity);
            material.SetFloat("_BumpScale", data.BumpScale);
            // Without a surface texture the environment reflection is switched off.
            material.SetFloat("_EnvIntensity", data.Surface != null ? data.EnvMapIntensity : 0f);
            material.SetFloat("_Roughness", data.Roughness);
            material.SetFloat("_Metalness", data.Metalness);
            material.SetFloat("_FogResourceStrength", FogResourceStrength);
            // The two contact masks get twice the depth offset of other patches.
            material.SetFloat("_OffsetFactor", bedPlate ? -2f : -1f);
            material.SetFloat("_OffsetUnits", bedPlate ? -2f : -1f);

            var go = new GameObject(data.Name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rendering = go.AddComponent<MeshRenderer>();
            rendering.sharedMaterial = material;
            // Patches receive shadows but cast none, and skip light and reflection probes.
            rendering.shadowCastingMode = ShadowCastingMode.Off;
            rendering.receiveShadows = true;
            rendering.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rendering.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var drawn = new Drawn { Data = data, Mesh = mesh, Material = material, Positions = positions };

            // A substrate name whose suffix is not an integer leaves SiteId at -1, so Excavate
            // never updates that patch.
            if (data.Name.StartsWith(SubstratePrefix, StringComparison.Ordinal)
                && int.TryParse(data.Name.Substring(SubstratePrefix.Length), out var siteId))
            {
                // X is written as -x, so the world bounds come from the stored
                // flat coordinates rather than the transformed mesh.
                float loX = float.MaxValue, hiX = float.MinValue, loZ = float.MaxValue, hiZ = float.MinValue;
                for (int j = 0; j < vertexCount; j++)
                {
                    loX = Mathf.Min(loX, data.Positions[j * 3]);
                    hiX = Mathf.Max(hiX, data.Positions[j * 3]);
                    loZ = Mathf.Min(loZ, data.Positions[j * 3 + 2]);
                    hiZ = Mathf.Max(hiZ, data.Positions[j * 3 + 2]);
                }
                drawn.SiteId = siteId;
                // The window covers whole vertices. For example, x from 10.2 to 14.8 gives MinX 10
                // and Width 15 - 10 + 1 = 6.
                drawn.MinX = Mathf.RoundToInt(loX);
                drawn.MinZ = Mathf.RoundToInt(loZ);
                drawn.Width = Mathf.RoundToInt(hiX) - drawn.MinX + 1;
                drawn.Rows = Mathf.RoundToInt(hiZ) - drawn.MinZ + 1;
                // The pixel array starts all zero, so the site reads as fully covered until the
                // first excavation writes coverage.
                drawn.RevealPixels = new Color32[drawn.Width * drawn.Rows];
                drawn.Reveal = new Texture2D(drawn.Width, drawn.Rows, TextureFormat.RGBA32, false, true)
                {
                    name = "PerimeterSubstrateReveal " + siteId,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                drawn.Reveal.SetPixels32(drawn.RevealPixels);
                drawn.Reveal.Apply(false, false);
                _owned.Add(drawn.Reveal);
                material.SetTexture("_Reveal", drawn.Reveal);
                material.SetFloat("_HasReveal", 1f);
                // Scale (n-1)/n and offset 0.5/n map a 0..1 coordinate onto the first and last
                // texel centres. With Width 6, 0 lands at 1/12 and 1 lands at 11/12.
                material.SetVector("_RevealTransform", new Vector4(
                    (drawn.Width - 1f) / drawn.Width, (drawn.Rows - 1f) / drawn.Rows,
                    0.5f / drawn.Width, 0.5f / drawn.Rows));
            }
            return drawn;
        }

        /// <summary>
        /// Builds a square RGBA32 texture with generated mips. Apply(true, true) also releases the
        /// CPU copy, so its pixels cannot be read back later. The texture is registered for
        /// destruction.
        /// </summary>
        private Texture2D Texture(GroundData.Tex data, bool srgb, TextureWrapMode wrap, int aniso)
        {
            var texture = new Texture2D(data.Size, data.Size, TextureFormat.RGBA32,
                mipChain: true, linear: !srgb)
            {
                filterMode = FilterMode.Trilinear,
                wrapMode = wrap,
                anisoLevel = aniso,
            };
            texture.SetPixelData(data.Rgba, 0);
            texture.Apply(true, true);
            _owned.Add(texture);
            return texture;
        }

        // Pale mineral bed lit by a bright band. It carries its own tone rather
        // than relying on the skybox cube.
        private static Texture2D MineralReflection()
        {
            // Brightness rises with row height. A Gaussian band centred at 0.7 of the height,
            // about 0.12 wide, adds a highlight that peaks sharply where the cosine term is
            // largest, near x = 16 of 128. Channel values can exceed 1, which the float format
            // keeps.
            const int width = 128, height = 64;
            var cells = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float light = y / (float)(height - 1);
                    float band = (light - 0.7f) / 0.12f;
                    float shift = Mathf.Max(0f, Mathf.Cos(x / (float)width * Mathf.PI * 2f - 0.8f));
                    float streak = Mathf.Exp(-band * band) * (0.5f + 2f * Mathf.Pow(shift, 12f));
                    cells[y * width + x] = new Color(
                        0.22f + light * 0.48f + streak, 0.24f + light * 0.57f + streak, 0.22f + light * 0.72f + streak, 1f);
                }
            }
            // U repeats because the cosine term is periodic across the width, while V clamps. The
            // caller, not this method, registers the texture for destruction.
            var texture = new Texture2D(width, height, TextureFormat.RGBAFloat, true, true)
            {
                name = "PerimeterMineralReflection",
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                wrapModeU = TextureWrapMode.Repeat,
            };
            texture.SetPixels(cells);
            texture.Apply(true, true);
            return texture;
        }

        // A vertex is cut where a branch runs under it, with pads where a branch
        // ends and a pocket pressed under each site.
        private void PrepareExcavation()
        {
            // The heightmap has one more vertex per side than the field has cells.
            var field = EnvironmentState.Field;
            int size = field.Size;
            int verts = size + 1;
            _verts = verts;

            // Depth per vertex, cut by the planted plates so a branch under one
            // ends at its edge instead of carving through under the seam.
            var depths = new float[verts * verts];

            // Overlapping stamps keep the deepest value rather than adding together. The falloff
            // is (1 - t²)², so at half the reach a stamp gives 0.5625 of its depth.
            void Stamp(float x, float z, float reach, float depth)
            {
                for (int j = Math.Max(0, Mathf.FloorToInt(z - reach));
                     j <= Math.Min(size, Mathf.CeilToInt(z + reach)); j++)
                {
                    for (int i = Math.Max(0, Mathf.FloorToInt(x - reach));
                         i <= Math.Min(size, Mathf.CeilToInt(x + reach)); i++)
                    {
                        float t = Mathf.Sqrt((i - x) * (i - x) + (j - z) * (j - z)) / reach;
                        if (t >= 1f) continue;
                        float falloff = 1f - t * t;
                        int index = j * verts + i;
                        depths[index] = Mathf.Max(depths[index], depth * falloff * falloff);
                    }
                }
            }

            foreach (var site in _sites)
            {
                // Pockets press down a little under each authored cluster.
                Stamp(site.Data.X + 1.5f, site.Data.Y + 1.5f, 2.25f, 0.85f);
                foreach (var branch in site.Branches)
                {
                    // Pads round off each branch end.
                    if (branch.Points.Length != 0)
                    {
                        var end = branch.Points[branch.Points.Length - 1];
                        Stamp(end.x, end.y, 1.55f, 0.65f);
                    }
                }

                foreach (var branch in site.Branches)
                    for (int i = 1; i < branch.Points.Length; i++)
                    {
                        var a = branch.Points[i - 1];
                        var b = branch.Points[i];
                        // Steps are chosen so that samples along a segment are at most 0.3 apart,
                        // with both endpoints included.
                        int steps = Mathf.CeilToInt(Vector2.Distance(a, b) / 0.3f);
                        for (int n = 0; n <= steps; n++)
                            Stamp(a.x + (b.x - a.x) * n / steps, a.y + (b.y - a.y) * n / steps, 1.1f, 0.46f);
                    }
            }

            // Ground planted under any zone floor stops cutting, so the drill
            // arrives under the plate instead of punching through it. Stamping
            // whole plates would eat the bank between the platforms, so only
            // the ground touching the plan footprint is excluded.
            _onPlates = new bool[verts * verts];
            // Zone bounds are inclusive of the far edge, because vertices sit on cell corners.
            foreach (var zone in CommanderZones.All)
                for (int j = Math.Max(0, zone.Y); j <= Math.Min(size, zone.Y + zone.H); j++)
                    for (int i = Math.Max(0, zone.X); i <= Math.Min(size, zone.X + zone.W); i++)
                        if (TouchesZoneFloor(i, j))
                            _onPlates[j * verts + i] = true;

            var indices = new List<int>();
            for (int i = 0; i < depths.Length; i++)
                if (depths[i] > 0f && !_onPlates[i]) indices.Add(i);
            _digIndex = indices.ToArray();
            _digBase = new float[_digIndex.Length];
            _digDepth = new float[_digIndex.Length];
            for (int n = 0; n < _digIndex.Length; n++)
            {
                // Base heights are captured once, and each pass writes base minus target, so
                // repeated passes never stack their cuts.
                _digBase[n] = field.Heights[_digIndex[n]];
                _digDepth[n] = depths[_digIndex[n]];
            }
            _revealed = new float[verts * verts];
            _cut = new float[verts * verts];
        }

        // A patch belongs to the vent's local read when the centre of its
        // footprint sits over the cut-out block.
        private static bool OnZoneVent(GroundData.Patch data)
        {
            // Only the geothermal patch is tested, and only if it has at least one vertex.
            if (data.Name != "Geothermal mineral ground" || data.Positions.Length < 3) return false;
            float loX = float.MaxValue, hiX = float.MinValue, loZ = float.MaxValue, hiZ = float.MinValue;
            for (int i = 0; i + 2 < data.Positions.Length; i += 3)
            {
                loX = Mathf.Min(loX, data.Positions[i]);
                hiX = Mathf.Max(hiX, data.Positions[i]);
                loZ = Mathf.Min(loZ, data.Positions[i + 2]);
                hiZ = Mathf.Max(hiZ, data.Positions[i + 2]);
            }
            // The centre of the patch's bounding box, floored to a cell, decides the result.
            return CommanderZones.IsVentCutOut(
                Mathf.FloorToInt((loX + hiX) * 0.5f), Mathf.FloorToInt((loZ + hiZ) * 0.5f));
        }

        /// <summary>
        /// Vertex (i, j) is the shared corner of the cells (i-1..i, j-1..j), so it counts as on a
        /// plate if any of those four cells is floor.
        /// </summary>
        private static bool TouchesZoneFloor(int i, int j)
        {
            return CommanderZones.IsFloor(i - 1, j - 1) || CommanderZones.IsFloor(i, j - 1)
                || CommanderZones.IsFloor(i - 1, j) || CommanderZones.IsFloor(i, j);
        }

        // Committed progress, snapped to the simulation's own 0.5 m steps.
        private static float Dug(float progress, float length)
        {
            // Full progress returns the exact length, even when that length is not a multiple of
            // the step.
            if (progress >= 1f) return length;
            // For example, progress 0.37 on a branch of length 6.3 gives floor(2.331 / 0.5) * 0.5
            // = 2.0.
            return Mathf.Floor(progress * length / DigStep) * DigStep;
        }

        private float Progress(int siteId, int branch)
        {
            // A missing site, or a branch index beyond the published list, counts as no progress.
            var view = _discovery.Find(siteId);
            return view != null && branch < view.Branches.Count
                ? (float)view.Branches[branch] : 0f;
        }

        // Marks the ground around a point as uncovered in the reveal coverage,
        // fully inside the reach and easing out over a further 1.5.
        private void RevealStamp(float x, float z, float reach)
        {
            // Coverage is 1 within the reach and eases to 0 at reach + 1.5. Stamps combine by
            // maximum. With z = 10 and reach 1, rows run from ceil(7.5) = 8 to 12.
            float reveal = reach + 1.5f;
            int j0 = Math.Max(0, Mathf.CeilToInt(z - reveal));
            float j1 = Math.Min(_verts - 1f, z + reveal);
            int i0 = Math.Max(0, Mathf.CeilToInt(x - reveal));
            float i1 = Math.Min(_verts - 1f, x + reveal);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    float u = Mathf.Clamp01((Mathf.Sqrt((x - i) * (x - i) + (z - j) * (z - j)) - reach) / (reveal - reach));
                    float mask = 1f - u * u * (3f - 2f * u);
                    int index = j * _verts + i;
                    if (mask > _revealed[index]) _revealed[index] = mask;
                }
        }

        private void Excavate()
        {
            _key.Clear();
            foreach (var site in _sites)
            {
                for (int i = 0; i < site.Branches.Count; i++)
                    _key.Append(Dug(Progress(site.Data.Id, i), site.Branches[i].Length).ToString("R", CultureInfo.InvariantCulture)).Append(',');
                _key.Append(';');
            }
            var key = _key.ToString();
            if (key == _lastKey) return;
            _lastKey = key;

            // Coverage is rebuilt from the committed progress each publish, so
            // the carved geometry only advances with progress.
            Array.Clear(_revealed, 0, _revealed.Length);
            foreach (var site in _sites)
            {
                // The pocket around each site centre is uncovered whatever the progress.
                RevealStamp(site.Data.X + 1.5f, site.Data.Y + 1.5f, 2.25f);
                for (int i = 0; i < site.Branches.Count; i++)
                {
                    var branch = site.Branches[i];
                    float cut = Dug(Progress(site.Data.Id, i), branch.Length);
                    for (int s = 1; s < branch.Points.Length; s++)
                    {
                        float start = branch.Distances[s - 1];
                        // Segments that start at or beyond the dug length are not reached.
                        if (start >= cut) break;
                        float end = Mathf.Min(cut, branch.Distances[s]);
                        float span = branch.Distances[s] - start;
                        var a = branch.Points[s - 1];
                        var b = branch.Points[s];
                        // The dug part of each segment is sampled every 0.3, and the exact cut
                        // point is stamped after the loop, so the reveal ends precisely at the dug
                        // length.
                        for (float d = start; d <= end; d += 0.3f)
                        {
                            float u = (d - start) / span;
                            RevealStamp(a.x + (b.x - a.x) * u, a.y + (b.y - a.y) * u, 1f);
                        }
                        float t = (end - start) / span;
                        RevealStamp(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, 1f);
                    }
                    // Pads cover the head only once it has arrived.
                    if (branch.Points.Length != 0 && cut >= branch.Length)
                    {
                        var end = branch.Points[branch.Points.Length - 1];
                        RevealStamp(end.x, end.y, 1.55f);
                    }
                }
            }

            // Only vertices whose height changes are written.
            _edits.Clear();
            for (int n = 0; n < _digIndex.Length; n++)
            {
                int index = _digIndex[n];
                // The carved depth is the full depth scaled by coverage. For example, depth 0.46
                // at coverage 0.5 lowers the vertex 0.23 below its base.
                float target = _digDepth[n] * _revealed[index];
                if (target == _cut[index]) continue;
                _cut[index] = target;
                // The flat index splits into column (index % _verts) and row (index / _verts).
                _edits.Add((index % _verts, index / _verts, _digBase[n] - target));
            }
            if (_edits.Count > 0) TerrainSystem.Active?.SetVertexHeights(_edits);

            var field = EnvironmentState.Field;
            foreach (var drawn in _drawn)
            {
                if (drawn.SiteId < 0) continue;
                for (int j = 0; j < drawn.Rows; j++)
                    for (int i = 0; i < drawn.Width; i++)
                    {
                        int gx = drawn.MinX + i, gz = drawn.MinZ + j;
                        // Texels outside the heightmap read as covered.
                        float c = gx < 0 || gz < 0 || gx >= _verts || gz >= _verts
                            ? 0f : _revealed[gz * _verts + gx];
                        byte value = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(c));
                        drawn.RevealPixels[j * drawn.Width + i] = new Color32(value, value, value, 255);
                    }
                drawn.Reveal.SetPixels32(drawn.RevealPixels);
                drawn.Reveal.Apply(false, false);

                // The patch follows the carved surface, lifted slightly above it.
                for (int i = 0; i < drawn.Positions.Length; i++)
                {
                    var p = drawn.Positions[i];
                    // Heights are sampled at -p.x because stored positions are mirrored. Normals
                    // are then recalculated from the carved shape, replacing the authored ones.
                    p.y = field.SurfaceHeight(-p.x, p.z) + PatchLift;
                    drawn.Positions[i] = p;
                }
                drawn.Mesh.SetVertices(drawn.Positions);
                drawn.Mesh.RecalculateNormals();
                drawn.Mesh.RecalculateBounds();
            }
        }

        private sealed class Drawn
        {
            public GroundData.Patch Data;
            public Mesh Mesh;
            public Material Material;
            public Vector3[] Positions;          // working copy carrying y
            public Texture2D Reveal;             // substrate coverage mask
            public Color32[] RevealPixels;
            // The site's reveal window, in vertex coordinates.
            public int SiteId = -1;
            public int MinX, MinZ, Width, Rows;
        }

        /// <summary>
        /// Distances[i] is the arc length from the first point to point i, and Length is the last
        /// of these values.
        /// </summary>
        private sealed class Branch
        {
            public Vector2[] Points;
            public float[] Distances;
            public float Length;
        }

        /// <summary>
        /// Holds the authored site together with its prepared branches, in the same order as the
        /// published progress values.
        /// </summary>
        private sealed class Site
        {
            public GroundData.SubstrateSite Data;
            public readonly List<Branch> Branches = new List<Branch>();
        }
    }
}
