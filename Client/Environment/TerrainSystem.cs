/*
 * Builds and owns the terrain's scene objects. Init builds a TerrainField from the map and
 * publishes it through EnvironmentState and World. It then builds the vertex-coloured surface
 * mesh, the horizon texture, a GPU height texture and the water, and upgrades at once if
 * PropScatter already holds ground data. Otherwise, Frame polls PropScatter, and Upgrade swaps in
 * the ground data's heights, normals and a textured material whose detail fades with camera
 * height. DeformCrater and SetVertexHeights edit heights in place and share HeightsChanged to
 * refresh the mesh, the GPU heights and HeightsVersion. Every created object goes into _owned for
 * Shutdown to destroy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The ground and the water. Order 100; the terrain is what everything else is placed against.
    ///
    /// Two phases. The first is synchronous and leaves a playable terrain: heights, the surface mesh in its
    /// vertex-colour form, the water and the horizon. The second waits for the ground data and upgrades the
    /// same mesh with its detail textures.
    /// </summary>
    public sealed class TerrainSystem : IFrameSystem, IFrameSystemLoad
    {
        // _FogPropStrength on the surface material.
        const float FogPropStrength = 0.999f;

        GameObject _root;
        TerrainField _field;
        Mesh _surface;
        MeshRenderer _renderer;
        /// <summary>
        /// _positions is the mesh's vertex array, kept so height edits can rewrite a rectangle and
        /// resubmit it. _normals stays null until Upgrade, and HeightsChanged recomputes normals
        /// only when it is set.
        /// </summary>
        Vector3[] _positions, _normals;
        Texture2D _heights;
        /// <summary>
        /// Staging buffer of half-float bits, one per lattice vertex, reused by every UploadHeights
        /// call.
        /// </summary>
        ushort[] _halves;
        Material _surfaceMaterial;
        /// <summary>
        /// Every Unity object created here, so Shutdown can destroy them.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Camera heights where the detail fade begins and ends; Upgrade may replace them from the
        /// ground parameters.
        /// </summary>
        float _fadeStart = 56f, _fadeEnd = 110f;
        bool _groundDone;
        int _seed, _players;

        public static TerrainSystem Active { get; private set; }
        public int Order => 100;
        public string Stage => "uploads";

        /// <summary>True once the web ground's detail maps replaced the vertex-colour form.</summary>
        public bool WebGround => _surfaceMaterial != null;
        public bool Loaded => _groundDone;

        public void Init()
        {
            Active = this;
            var map = World.Map;
            _seed = map.Seed;
            _players = map.Players;
            _groundDone = false;

            var sw = Stopwatch.StartNew();
            _field = new TerrainField(map.Size, map.Elevation, map.Classification, map.Water, map.Seed,
                                      MapPonds(map));
            EnvironmentState.Field = _field;
            // The 0.5 offsets sample the cell centre: cell (3,4) reads the surface at (3.5,4.5).
            World.HeightAt = (x, y) => _field.SurfaceHeight(x + 0.5f, y + 0.5f);

            // Ground data already computed for this seed and player count supplies the heights right away.
            var previous = PropScatter.TryGet(_seed, _players)?.Ground;
            // Taking the heights before the mesh is built lets the first mesh use them. The Verts
            // check skips data built for a different lattice size.
            if (previous != null && previous.Verts == _field.Verts) TakeHeights(previous);
            // Set after TakeHeights so it reflects any replaced heights.
            World.GroundMaxHeight = _field.MaxHeight;

            long tHeights = sw.ElapsedMilliseconds;

            _root = new GameObject("Environment");
            // The root survives scene loads; Shutdown destroys it explicitly.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            _surface = BuildSurfaceMesh(_field, out var indices, out _positions);
            EnvironmentState.SurfaceMesh = _surface;
            EnvironmentState.SurfaceIndices = indices;
            _owned.Add(_surface);

            var terrain = new Material(EnvironmentState.LoadShader("Terrain")) { name = "PerimeterTerrain" };
            _owned.Add(terrain);
            _renderer = AddRenderer("Terrain", _surface, terrain, ShadowCastingMode.Off, receive: true);

            long tMesh = sw.ElapsedMilliseconds;

            var horizon = HorizonBake.Bake(_field);
            _owned.Add(horizon);
            Shader.SetGlobalTexture("_PerimeterHorizon", horizon);

            long tHorizon = sw.ElapsedMilliseconds;

            // Heights on the GPU as well as on the CPU, in a texture the size of the lattice.
            _heights = new Texture2D(_field.Verts, _field.Verts, TextureFormat.RHalf, mipChain: false, linear: true)
            {
                name = "PerimeterHeights", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            // One half-float per lattice height, in the same row order as the texture.
            _halves = new ushort[_field.Heights.Length];
            UploadHeights();
            _owned.Add(_heights);
            Shader.SetGlobalTexture("_PerimeterHeights", _heights);
            Shader.SetGlobalVector(
                "_PerimeterHeightParams", new Vector4(_field.Verts, 1f, 0f, 0f));

            var waterMesh = WaterBuilder.Build(_field);
            // WaterBuilder can return null, and then no water object is created.
            if (waterMesh != null)
            {
                _owned.Add(waterMesh);
                var water = new Material(EnvironmentState.LoadShader("Water")) { name = "PerimeterWater" };
                _owned.Add(water);
                AddRenderer("Water", waterMesh, water, ShadowCastingMode.Off, receive: true);
            }

            Placeholders.ClaimGround();
            CameraRig.Active?.Apply();

            Debug.Log($"Environment: terrain {_field.Size}x{_field.Size}, heights {tHeights} ms, " +
                      $"mesh {tMesh - tHeights} ms, horizon {tHorizon - tMesh} ms, ponds {_field.Ponds.Count}, " +
                      $"height {_field.MinHeight:F2}..{_field.MaxHeight:F2}"
                + (previous != null ? ", web heights" : ""));

            // Upgrade also sets _groundDone, so Frame never polls when the data was already
            // present.
            if (previous != null) Upgrade(previous);
        }

        public void Frame(float dt)
        {
            // Polls until PropScatter returns a result. A result without Ground still ends polling
            // and leaves the vertex-colour form.
            if (!_groundDone)
            {
                var result = PropScatter.TryGet(_seed, _players);
                if (result != null)
                {
                    if (result.Ground != null) Upgrade(result.Ground);
                    _groundDone = true;
                }
            }

            // The detail layers fade as the camera rises. After the upgrade: before it there is no material.
            if (_surfaceMaterial != null)
            {
                // With the default fade heights, a view height of 83 gives t=0.5 and a fade of
                // 0.5. At 56 or below the fade is 1, and at 110 or above it is 0.
                float t = Mathf.Clamp01((World.ViewHeight - _fadeStart) / (_fadeEnd - _fadeStart));
                _surfaceMaterial.SetFloat("_uDetailFade", 1f - t * t * (3f - 2f * t));
            }
        }

        public void Shutdown()
        {
            // Unity's overloaded null check skips objects that were already destroyed.
            foreach (var o in _owned) if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _surfaceMaterial = null;
            if (Active == this) Active = null;
            // A flat zero height replaces the lambda that reads this instance's field.
            World.HeightAt = (x, y) => 0f;
        }

        /// <returns>True when the web's heights replaced them.</returns>
        public static bool TakeGroundHeights(TerrainField field, GroundData ground)
        {
            bool differs = false;
            // Compares element by element and stops at the first difference. ground.Heights must
            // have at least as many entries as field.Heights. Identical heights leave the field
            // and its Min/Max untouched.
            for (int i = 0; i < field.Heights.Length && !differs; i++)
                differs = field.Heights[i] != ground.Heights[i];
            if (!differs) return false;

            Array.Copy(ground.Heights, field.Heights, field.Heights.Length);
            // Min and max are rescanned over all heights because the copied values can move either
            // bound.
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            foreach (float h in field.Heights)
            {
                if (h < min) min = h;
                if (h > max) max = h;
            }
            field.MinHeight = min;
            field.MaxHeight = max;

            return true;
        }

        void TakeHeights(GroundData ground) => TakeGroundHeights(_field, ground);

        void Upgrade(GroundData ground)
        {
            // Set first so that even a rejected or repeated upgrade ends Frame's polling.
            _groundDone = true;
            // Only the first successful upgrade applies.
            if (_surfaceMaterial != null) return;
            // A lattice-size mismatch keeps the vertex-colour form.
            if (ground.Verts != _field.Verts)
            {
                Debug.LogWarning($"Environment: ground data has {ground.Verts} vertices per side, the terrain {_field.Verts}");
                return;
            }

            var sw = Stopwatch.StartNew();
            bool heightsChanged = TakeGroundHeights(_field, ground);
            if (heightsChanged) World.GroundMaxHeight = _field.MaxHeight;

            // Allocating _normals here also switches on normal recomputation in HeightsChanged.
            _normals = new Vector3[_field.Verts * _field.Verts];
            SurfaceVertices(_surface, _field, ground, _positions, _normals);

            var material = SurfaceMaterial(ground, _owned);

            // Param falls back to the current value when the key is absent.
            _fadeStart = ground.Param("uDetailFadeStart", _fadeStart);
            _fadeEnd = ground.Param("uDetailFadeEnd", _fadeEnd);

            _renderer.sharedMaterial = material;
            _surfaceMaterial = material;

            // SurfaceVertices has already rewritten the mesh, so only the GPU heights, the version
            // counter and the camera depend on whether the heights changed.
            if (heightsChanged)
            {
                UploadHeights();
                EnvironmentState.HeightsVersion++;
                CameraRig.Active?.Apply();
            }

            Debug.Log(FormattableString.Invariant(
                $"Environment: web ground on, heights {(heightsChanged ? "replaced" : "unchanged")}, upload {sw.Elapsed.TotalMilliseconds:F1} ms"));
            LoadMarks.Mark("groundUpgraded");
        }

        /// <summary>
        /// Positions from the field's heights, the web's normals, and wetness, temperature and sky occlusion
        /// in the first UV channel.
        /// </summary>
        public static void SurfaceVertices(Mesh mesh, TerrainField field, GroundData ground,
                                           Vector3[] positions, Vector3[] normals)
        {
            int verts = field.Verts;
            var uv = new Vector4[verts * verts];
            for (int k = 0; k < uv.Length; k++)
            {
                // Row-major index: with 129 vertices per side, k=260 is ix=2, iz=2.
                int ix = k % verts, iz = k / verts;
                positions[k] = Coords.WorldToUnity(ix, field.Heights[k], iz);
                // The web's normal is in game axes; game->Unity flips X.
                normals[k] = new Vector3(-ground.Normals[k * 3], ground.Normals[k * 3 + 1], ground.Normals[k * 3 + 2]);
                // The fourth UV component is unused and set to zero.
                uv[k] = new Vector4(ground.Wetness[k], ground.Temperature[k], ground.SkyOcclusion[k], 0f);
            }
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.RecalculateBounds();
        }

        public static Material SurfaceMaterial(GroundData ground, List<UnityEngine.Object> owned)
        {
            var material = new Material(EnvironmentState.LoadShader("TerrainSurface")) { name = "PerimeterTerrainSurface" };
            owned.Add(material);

            // Macro and micro maps get mipmaps and clamp at the edges; the detail map repeats.
            material.SetTexture("_GroundMacro", MakeTexture("PerimeterGroundMacro", ground.Macro, mips: true,
                                                            FilterMode.Trilinear, TextureWrapMode.Clamp, owned));
            material.SetTexture("_GroundMicro", MakeTexture("PerimeterGroundMicro", ground.Micro, mips: true,
                                                            FilterMode.Trilinear, TextureWrapMode.Clamp, owned));
            // Aniso 4: the distant surface is seen at a grazing angle.
            var detail = MakeTexture("PerimeterGroundDetail", ground.Detail, mips: true,
                                     FilterMode.Trilinear, TextureWrapMode.Repeat, owned);
            detail.anisoLevel = 4;
            material.SetTexture("_GroundDetail", detail);
            // Field and deposit maps have no mipmaps and use bilinear filtering.
            material.SetTexture("_GroundField", MakeTexture("PerimeterGroundField", ground.Field, mips: false,
                                                            FilterMode.Bilinear, TextureWrapMode.Clamp, owned));
            material.SetTexture("_GroundDeposit", MakeTexture("PerimeterGroundDeposit", ground.Deposit, mips: false,
                                                              FilterMode.Bilinear, TextureWrapMode.Clamp, owned));

            // swatch.<family>.<dry|mid|wet> = [r,g,b,strength].
            var swatches = new Vector4[12];
            int i = 0;
            foreach (string family in new[] { "moor", "meadow", "scrub", "scorch" })
                foreach (string band in new[] { "dry", "mid", "wet" })
                    swatches[i++] = ground.Params.TryGetValue($"swatch.{family}.{band}", out var p) && p.Length >= 4
                        ? new Vector4(p[0], p[1], p[2], p[3])
                        : Vector4.zero;
            material.SetVectorArray("_Swatches", swatches);
            // Every parameter whose key starts with "u" and holds exactly one value becomes the
            // shader float "_"+key, e.g. "uDetailFadeStart" becomes "_uDetailFadeStart".
            foreach (var kv in ground.Params)
                if (kv.Key.StartsWith("u", StringComparison.Ordinal) && kv.Value.Length == 1)
                    material.SetFloat("_" + kv.Key, kv.Value[0]);

            material.SetVector("_DustColor", Vec(ground, "dust"));
            material.SetVector("_RockColor", Vec(ground, "rock"));
            material.SetFloat("_FogPropStrength", FogPropStrength);
            // Detail starts fully visible until Frame computes the fade.
            material.SetFloat("_uDetailFade", 1f);

            return material;
        }

        /// <summary>
        /// Takes the first three values as a colour with w=0, or zero when the key is missing or
        /// has fewer than three values.
        /// </summary>
        static Vector4 Vec(GroundData ground, string name) =>
            ground.Params.TryGetValue(name, out var a) && a.Length >= 3 ? new Vector4(a[0], a[1], a[2], 0f) : Vector4.zero;

        static Texture2D MakeTexture(string name, GroundData.Tex data, bool mips, FilterMode filter,
                                     TextureWrapMode wrap, List<UnityEngine.Object> owned)
        {
            var tex = new Texture2D(data.Size, data.Size, TextureFormat.RGBA32, mipChain: mips, linear: true)
            {
                name = name, filterMode = filter, wrapMode = wrap
            };
            // data.Rgba must hold Size*Size*4 bytes for an RGBA32 level 0.
            tex.SetPixelData(data.Rgba, 0);
            // Mipmaps are generated from level 0. The CPU copy is released because these textures
            // are never rewritten.
            tex.Apply(updateMipmaps: mips, makeNoLongerReadable: true);
            owned.Add(tex);
            return tex;
        }

        void UploadHeights()
        {
            float[] h = _field.Heights;
            for (int i = 0; i < _halves.Length; i++) _halves[i] = Mathf.FloatToHalf(h[i]);
            _heights.SetPixelData(_halves, 0);
            // The texture stays readable because SetPixelData is called again on every height
            // edit.
            _heights.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        /// <summary>
        /// A bomb crater: the heightmap hollowed into a dish of radius `radius` cells, centred on the cell,
        /// by depth*(1-(d/r)^2)^2. The heightmap only ever moves down, so MinHeight follows it.
        /// </summary>
        public void DeformCrater(int cellX, int cellY, float radius = 1.75f, float depth = 0.34f)
        {
            int verts = _field.Verts;
            // The crater is centred on the cell centre, while lattice vertices sit at whole
            // coordinates.
            float cx = cellX + 0.5f, cy = cellY + 0.5f;
            // The vertex bounding box of the dish is clamped to the lattice.
            int i0 = Math.Max(0, Mathf.FloorToInt(cx - radius));
            int i1 = Math.Min(verts - 1, Mathf.CeilToInt(cx + radius));
            int j0 = Math.Max(0, Mathf.FloorToInt(cy - radius));
            int j1 = Math.Min(verts - 1, Mathf.CeilToInt(cy + radius));
            var heights = _field.Heights;
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    // With the defaults (radius 1.75, depth 0.34), the centre vertex drops 0.34. A
                    // vertex at d=0.875 has r=0.5 and w=0.75, so it drops 0.34*0.5625≈0.191.
                    // Vertices at d≥1.75 are untouched.
                    float d = Mathf.Sqrt((i - cx) * (i - cx) + (j - cy) * (j - cy));
                    if (d >= radius) continue;
                    float r = d / radius, w = 1f - r * r;
                    int k = j * verts + i;
                    heights[k] -= depth * w * w;
                    if (heights[k] < _field.MinHeight) _field.MinHeight = heights[k];
                }
            // The whole bounding box is refreshed, including corners the dish did not reach.
            HeightsChanged(i0, j0, i1, j1);
        }

        /// <summary>
        /// Sets lattice vertex heights directly; edits outside the lattice are skipped.
        /// </summary>
        public void SetVertexHeights(IReadOnlyList<(int i, int j, float height)> edits)
        {
            int verts = _field.Verts;
            // Sentinels: iMax stays -1 when no edit lands inside the lattice, and then nothing is
            // refreshed.
            int iMin = verts, jMin = verts, iMax = -1, jMax = -1;
            foreach (var (i, j, h) in edits)
            {
                if (i < 0 || j < 0 || i >= verts || j >= verts) continue;
                _field.Heights[j * verts + i] = h;
                if (h < _field.MinHeight) _field.MinHeight = h;
                if (i < iMin) iMin = i;
                if (i > iMax) iMax = i;
                if (j < jMin) jMin = j;
                if (j > jMax) jMax = j;
            }
            // One refresh covers the bounding rectangle of all accepted edits.
            if (iMax >= 0) HeightsChanged(iMin, jMin, iMax, jMax);
        }

        void HeightsChanged(int iMin, int jMin, int iMax, int jMax)
        {
            int verts = _field.Verts;
            for (int j = jMin; j <= jMax; j++)
                for (int i = iMin; i <= iMax; i++)
                {
                    int k = j * verts + i;
                    _positions[k] = Coords.WorldToUnity(i, _field.Heights[k], j);
                }
            _surface.SetVertices(_positions);
            if (_normals != null)
            {
                // Central differences over the changed rectangle and a one-vertex margin around it.
                for (int j = Math.Max(0, jMin - 1); j <= Math.Min(verts - 1, jMax + 1); j++)
                    for (int i = Math.Max(0, iMin - 1); i <= Math.Min(verts - 1, iMax + 1); i++)
                    {
                        // Slopes per vertex spacing. (dhdx, 1, dhdz) is the normal in game axes,
                        // and its X is negated for Unity as in SurfaceVertices; flat ground gives
                        // (0,1,0).
                        float dhdx = (_field.LatticeHeight(i - 1, j) - _field.LatticeHeight(i + 1, j)) / 2f;
                        float dhdz = (_field.LatticeHeight(i, j - 1) - _field.LatticeHeight(i, j + 1)) / 2f;
                        float len = Mathf.Sqrt(dhdx * dhdx + 1f + dhdz * dhdz);
                        _normals[j * verts + i] = new Vector3(-dhdx / len, 1f / len, dhdz / len);
                    }
                _surface.SetNormals(_normals);
            }
            // Bounds are recalculated because a deformation can lower the mesh below its previous
            // extent.
            _surface.RecalculateBounds();
            UploadHeights();
            EnvironmentState.HeightsVersion++; // readers of the surface see that it has just changed
        }

        MeshRenderer AddRenderer(string name, Mesh mesh, Material material, ShadowCastingMode cast, bool receive)
        {
            var go = new GameObject(name);
            // false keeps the child's local transform at identity under the root.
            go.transform.SetParent(_root.transform, false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = cast;
            r.receiveShadows = receive;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return r;
        }

        /// <summary>
        /// The ponds listed in the map's ExtraJson, or null when there are none or it cannot be read.
        /// </summary>
        public static List<(double x, double z, double radius, double depth)> MapPonds(MapInfo map)
        {
            // An absent map extra returns null before any parsing.
            if (string.IsNullOrEmpty(map.ExtraJson)) return null;
            try
            {
                // JsonUtility fills only the fields declared on ExtraJson and ignores other keys.
                var extra = JsonUtility.FromJson<ExtraJson>(map.ExtraJson);
                if (extra?.ponds == null) return null;
                var list = new List<(double x, double z, double radius, double depth)>(extra.ponds.Length);
                foreach (var p in extra.ponds) list.Add((p.x, p.z, p.radius, p.depth));
                return list;
            }
            catch (Exception e)
            {
                // Any parsing failure is logged and treated as no ponds.
                Debug.LogWarning($"Environment: could not read ponds from MapInfo.ExtraJson: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// JsonUtility needs [Serializable] classes with public fields to fill them.
        /// </summary>
        [Serializable] sealed class ExtraJson { public PondJson[] ponds; }
        [Serializable] sealed class PondJson
        {
            public double x, z, radius, depth;
        }

        /// <summary>
        /// The surface: a regular grid stitched straight from the heightmap, every vertex to its neighbours.
        /// </summary>
        static Mesh BuildSurfaceMesh(TerrainField field, out int[] indices, out Vector3[] positions)
        {
            // s is cells per side and verts is vertices per side; the indexing below needs verts
            // of at least s+1.
            int s = field.Size, verts = field.Verts;
            positions = new Vector3[verts * verts];
            for (int j = 0; j < verts; j++)
                for (int i = 0; i < verts; i++)
                {
                    int k = j * verts + i;
                    // The heightmap is sampled at the lattice vertex, which is the grid coordinate.
                    positions[k] = Coords.WorldToUnity(i, field.Heights[k], j);
                }

            // The ground's vertex colours from the map's palette.
            var colors = TerrainColors.Resolve(field, World.Map);
            // The features profile's ground detail, folded into the vertex colours.
            GroundFeatures.Apply(colors, field, World.Map.ExtraJson);

            indices = BuildIndices(s, verts, positions);

            // 32-bit indices, because a 16-bit index format cannot address more than 65535
            // vertices.
            var mesh = new Mesh { name = "PerimeterTerrainSurface", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(positions);
            mesh.SetColors(colors);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, true);
            // Rewritten when the ground deforms.
            mesh.MarkDynamic();
            return mesh;
        }

        public static int[] BuildIndices(int size, int verts, Vector3[] positions)
        {
            // Six indices per cell, forming two triangles.
            var indices = new int[size * size * 6];
            int n = 0;
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    int a = j * verts + i, b = j * verts + i + 1, c = (j + 1) * verts + i, d = (j + 1) * verts + i + 1;
                    // The cell's diagonal alternates in a checkerboard.
                    if (((i + j) & 1) == 0)
                    {
                        indices[n++] = a; indices[n++] = c; indices[n++] = b;
                        indices[n++] = c; indices[n++] = d; indices[n++] = b;
                    }
                    else
                    {
                        indices[n++] = a; indices[n++] = c; indices[n++] = d;
                        indices[n++] = a; indices[n++] = d; indices[n++] = b;
                    }
                }

            // If the first triangle faces down, every triangle's winding is flipped so the surface faces up.
            var e1 = positions[indices[0]] - positions[indices[2]];
            // All cells are wound the same way, so testing the first triangle decides for the
            // whole mesh; a negative Y in the cross product means it faces down.
            var e2 = positions[indices[1]] - positions[indices[2]];
            if (Vector3.Cross(e1, e2).y < 0)
                for (int i = 0; i < indices.Length; i += 3) (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);

            return indices;
        }
    }
}
