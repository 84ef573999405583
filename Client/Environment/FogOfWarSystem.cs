using System;
using Perimeter.Protocol;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Fog of war. Each live sight source is stamped as a disc into a field
    /// texture that the fog shaders sample. <see cref="VisionMirror"/> keeps the
    /// vision and detection counts behind the point queries. Enemy units that
    /// radar detects but nobody sees get a pulsing ground ring.
    /// </summary>
    public sealed class FogOfWarSystem : IFrameSystem
    {
        /// <summary>Field passes rendered.</summary>
        public static int Passes;

        /// <summary>Frames whose state matched the last pass, so the draw was skipped outright.</summary>
        public static int Skipped;

        /// <summary>Live sources packed this frame.</summary>
        public static int Sources;

        /// <summary>
        /// Resolution of the field texture on each side. It is also sent to the shaders as the w of
        /// the fog params, independent of the map size.
        /// </summary>
        private const int FieldSize = 512;

        private const int FogColorHex = 0x05090C;
        private const float GroundStrength = 0.7f;
        private const float EdgeLow = 0.15f;
        private const float EdgeHigh = 0.85f;
        public const float FogLift = 1f;

        private const int InitialCapacity = 512;

        private int _size;
        private VisionMirror _mirror;
        /// <summary>
        /// Sentinels that no real tick or count equals, so the first Frame always refreshes the
        /// rules.
        /// </summary>
        private int _rulesTick = int.MinValue;
        private int _rulesCount = -1;
        private Func<int, bool> _isLive;

        // The rules also refresh every few frames, so they never go stale
        // between world ticks.
        private int _frame;
        private const int RuleRefreshFrames = 15;
        private int _rulesFrame;

        // The field is scratch: it is redrawn from the sources whenever they change.
        private RenderTexture _field;
        private Material _discMaterial;
        private Mesh _quad;
        private ComputeBuffer _discBuffer;
        private CommandBuffer _cmd;
        private Vector4[] _discs = new Vector4[InitialCapacity];

        // What the last pass drew, so an unchanged frame skips the draw.
        private Vector4[] _lastDiscs = new Vector4[InitialCapacity];
        /// <summary>
        /// -1 matches no real count, so the first DrawField always draws.
        /// </summary>
        private int _lastCount = -1;

        // A mesh that follows the terrain heights just above the ground, drawn
        // with the fog sheet shader.
        private GameObject _sheet;
        private Mesh _sheetMesh;
        private Vector3[] _sheetPositions;
        private int _sheetVersion;
        private Material _sheetMaterial;

        // The strategic overlay: one instanced ring per enemy unit the local team
        // cannot currently see but radar detected, laid on the ground plane.
        // Depth-tested, unlit and pulsing.
        private const float BlipInner = 0.30f;
        private const float BlipOuter = 0.46f;
        private const int BlipSegments = 12;
        private const float BlipLift = 0.05f;
        private const int BlipColorHex = 0xD7452F;
        private const float BlipMinOpacity = 0.35f;
        private const float BlipMaxOpacity = 0.85f;
        private const int BlipCapacity = 4096;
        private const int BlipFloats = 20;

        private Mesh _blipMesh;
        private Material _blipBack;
        private Material _blipFront;
        private ComputeBuffer _blipBuffer;
        private MaterialPropertyBlock _blipProps;
        private float[] _blipData;
        private float _blipPulse;

        /// <summary>Blips drawn last frame.</summary>
        public static int Blips;

        public int Order => 110;
        public string Stage => "fog";

        /// <summary>
        /// Reveals the whole map: binds a white field together with the fog
        /// colour and parameters, so the fog shaders draw nothing while no
        /// system is running.
        /// </summary>
        public static void SetAllVisible()
        {
            Shader.SetGlobalTexture("_PerimeterFogField", Texture2D.whiteTexture);
            // Same colour and params that Init binds, so switching between the two changes only
            // the field.
            var f = EnvironmentLighting.Lin(FogColorHex);
            Shader.SetGlobalVector("_PerimeterFogColor",
                new Vector4(f.x, f.y, f.z, FogLift));
            Shader.SetGlobalVector("_PerimeterFogParams",
                new Vector4(GroundStrength, EdgeLow, EdgeHigh, FieldSize));
        }

        /// <summary>Width of the soft edge of each disc, in tiles.</summary>
        private const float DiscEdgeTiles = 1.6f;

        public void Init()
        {
            _size = World.Map.Size;
            _mirror = new VisionMirror(_size);
            // Used by RemoveMissing to tell which mirrored ids still exist in the entity table.
            _isLive = id => World.Entities.TryGetIndex(id, out _);

            // R8 cannot be a render target everywhere; fall back to ARGB32.
            var format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
                ? RenderTextureFormat.R8
                : RenderTextureFormat.ARGB32;

            // Linear read/write stores values without sRGB conversion. Bilinear filtering softens
            // the step between texels, and clamping keeps edge texels from wrapping.
            _field = new RenderTexture(FieldSize, FieldSize, 0, format, RenderTextureReadWrite.Linear)
            {
                name = "PerimeterFogField",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
            };
            _field.Create();
            Shader.SetGlobalTexture("_PerimeterFogField", _field);

            var fog = EnvironmentLighting.Lin(FogColorHex);
            Shader.SetGlobalVector("_PerimeterFogColor",
                new Vector4(fog.x, fog.y, fog.z, FogLift));
            Shader.SetGlobalVector("_PerimeterFogParams",
                new Vector4(GroundStrength, EdgeLow, EdgeHigh, FieldSize));

            _discMaterial = new Material(EnvironmentState.LoadShader("FogDisc")) { name = "PerimeterFogDisc" };
            // x is the soft edge width and y the map size, both in tiles.
            _discMaterial.SetVector("_PerimeterFogDiscParams",
                new Vector4(DiscEdgeTiles, _size, 0f, 0f));

            // A quad covering one disc's rectangle, instanced once per source.
            _quad = new Mesh { name = "PerimeterFogQuad" };
            _quad.SetVertices(new[]
            {
                new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f),
                new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f),
            });
            _quad.SetIndices(new[] { 0, 1, 2, 0, 2, 3 }, MeshTopology.Triangles, 0);
            // Huge bounds so culling never drops the instanced quad.
            _quad.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);

            // A stride of 16 is one Vector4 per disc: x, y, radius and an unused zero.
            _discBuffer = new ComputeBuffer(InitialCapacity, 16);

            _cmd = new CommandBuffer { name = "Perimeter fog field" };
            _cmd.SetRenderTarget(_field);
            // Start black, so nothing is revealed before the first pass.
            _cmd.ClearRenderTarget(false, true, Color.black);
            Graphics.ExecuteCommandBuffer(_cmd);
            _cmd.Clear();

            BuildSheet();
            World.VisibleAt = VisibleAt;
            World.DetectedAt = DetectedAt;

            // A wiped world rebuilds from empty. Next frame's census finds nothing
            // to drop, so the mirror has to let go of its own copy.
            GameSession.WorldResynced += OnWorldResynced;
        }

        private void OnWorldResynced()
        {
            _mirror?.Clear();
            // These sentinels force the rules and the field to be rebuilt on the next frame.
            _rulesTick = int.MinValue;
            _rulesCount = -1;
            _lastCount = -1;
        }

        /// <summary>
        /// Builds the fog sheet: one vertex per terrain vertex, sharing the
        /// surface's index array.
        /// </summary>
        private void BuildSheet()
        {
            int verts = EnvironmentState.Field.Verts;
            // Laid out as z * verts + x, matching the heights array that RefreshSheet reads.
            _sheetPositions = new Vector3[verts * verts];

            // 32-bit indices are needed because a grid of 257 verts per side already has 66,049
            // vertices, past what a 16-bit index reaches.
            _sheetMesh = new Mesh { name = "PerimeterFogSheet", indexFormat = IndexFormat.UInt32 };
            // Vertices go in before the indices, since Unity rejects indices that point past the
            // vertex count.
            RefreshSheet();

            // The indices are set once; only the positions change with the heights.
            _sheetMesh.SetIndices(EnvironmentState.SurfaceIndices, MeshTopology.Triangles, 0,
                calculateBounds: true);
            _sheetMesh.MarkDynamic();

            _sheetMaterial = new Material(EnvironmentState.LoadShader("FogSheet")) { name = "PerimeterFogSheet" };

            _sheet = new GameObject("FogSheet");
            // Survives scene loads; Shutdown destroys it.
            UnityEngine.Object.DontDestroyOnLoad(_sheet);
            _sheet.AddComponent<MeshFilter>().sharedMesh = _sheetMesh;
            var r = _sheet.AddComponent<MeshRenderer>();
            r.sharedMaterial = _sheetMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private int CellIndex(float simX, float simY)
        {
            // Floor, then clamp into 0..size-1, so points off the map read the nearest edge cell.
            // With size 128, x -0.5 gives column 0 and x 130 gives column 127.
            int cx = (int)Math.Floor(simX), cy = (int)Math.Floor(simY);
            cx = cx < 0 ? 0 : cx > _size - 1 ? _size - 1 : cx;
            cy = cy < 0 ? 0 : cy > _size - 1 ? _size - 1 : cy;
            return cy * _size + cx;
        }

        /// <summary>
        /// A cell counts as seen or detected while any source covers it, that is, while its count
        /// is above zero.
        /// </summary>
        private bool VisibleAt(float simX, float simY) => _mirror.Grid.Vision[CellIndex(simX, simY)] > 0;
        private bool DetectedAt(float simX, float simY) => _mirror.Grid.Detection[CellIndex(simX, simY)] > 0;

        private void RefreshRules(EntityTable table)
        {
            // Recorded so Frame can tell when the next refresh is due.
            _rulesTick = World.Tick;
            _rulesCount = table.Count;
            _rulesFrame = _frame;
            for (int i = 0; i < table.Count; i++)
            {
                ref var e = ref table.Items[i];
                // The server's raw state is preferred where there is one.
                var raw = e.Raw;
                if (raw != null)
                    _mirror.Offer(e.Id, e.Type, raw.x, raw.y, raw.rot, raw.baseRot, (int)raw.state, raw.powered, raw.contents);
                else
                    _mirror.Offer(e.Id, e.Type, e.X, e.Y, e.Rot, e.BaseRot, e.State, e.Powered, null);
            }
            // Runs after every entity has been offered, so only ids gone from the table are
            // dropped.
            _mirror.RemoveMissing(_isLive);
        }

        private void RefreshSheet()
        {
            var terrain = EnvironmentState.Field;
            var heights = terrain.Heights;
            int verts = terrain.Verts;
            for (int z = 0; z < verts; z++)
                for (int x = 0; x < verts; x++)
                {
                    int at = z * verts + x;
                    // 1 m above the ground.
                    _sheetPositions[at] = Coords.WorldToUnity(x, heights[at] + 1f, z);
                }
            _sheetMesh.SetVertices(_sheetPositions);
            _sheetMesh.RecalculateBounds();
            // Frame rebuilds the sheet only when the heights version differs from this.
            _sheetVersion = EnvironmentState.HeightsVersion;
        }

        public void Frame(float dt)
        {
            _frame++;
            if (_sheetMesh != null && _sheetVersion != EnvironmentState.HeightsVersion)
            {
                RefreshSheet();
            }

            var table = World.Entities;
            // The rules refresh on a new tick, a changed entity count, or after
            // RuleRefreshFrames frames, whichever comes first.
            if (World.Tick != _rulesTick || table.Count != _rulesCount || _frame - _rulesFrame >= RuleRefreshFrames)
            {
                RefreshRules(table);
            }

            // One disc per live sight source.
            int count = 0;
            var rows = SightTable.Rows;
            for (int i = 0; i < table.Count; i++)
            {
                ref var e = ref table.Items[i];
                // Types outside the sight table cast no sight.
                if (e.Type < 0 || e.Type >= rows.Length) continue;
                var row = rows[e.Type];
                if (row.Kind == SourceKind.Corpse) continue;
                int radius = row.Sight;
                // Type 150 takes the sight of what is fitted to it when that is larger.
                if (e.Type == SightTable.Commander)
                {
                    int fit = _mirror.FittedSightOf(e.Id);
                    if (fit > radius) radius = fit;
                }
                if (radius <= 0) continue;

                float x, y;
                if (row.Kind == SourceKind.Unit)
                {
                    x = e.X;
                    y = e.Y;
                }
                else
                {
                    // Entities in state 2 or 3 cast no sight here; unit sources skip this
                    // test.
                    if (e.State == SightTable.StateUnderConstruction || e.State == SightTable.StatePlanned) continue;
                    // Towers place their centre by the base rotation, and everything else by the
                    // body rotation.
                    int r = VisionMirror.RotSteps(row.Tower ? e.BaseRot : e.Rot);
                    // Centre holds an x, y offset per rotation step, so step r reads entries 2r
                    // and 2r+1.
                    x = e.X + row.Centre[r * 2];
                    y = e.Y + row.Centre[r * 2 + 1];
                }
                // Doubles when full, so the array only grows.
                if (count == _discs.Length)
                    Array.Resize(ref _discs, _discs.Length * 2);
                _discs[count++] = new Vector4(x, y, radius, 0f);
            }
            Sources = count;

            DrawField(count);
            DrawBlips(table, dt);

            // One diagnostic log, written only on frame 600.
            if (_frame == 600)
            {
                int enemies = 0, inSight = 0, detectedOnly = 0;
                for (int i = 0; i < table.Count; i++)
                {
                    ref var e = ref table.Items[i];
                    if (e.Kind != EntityKind.Unit) continue;
                    enemies++;
                    if (VisibleAt(e.X, e.Y)) inSight++;
                    else if (DetectedAt(e.X, e.Y)) detectedOnly++;
                }
                Debug.Log($"Environment: fog sources {count}, stamps {_mirror.Grid.SourceCount}, passes {Passes}, "
                    + $"skipped {Skipped}, enemies in sight {inSight} of {enemies}, detected only {detectedOnly}");
            }
        }

        private void DrawField(int count)
        {
            // Skip the pass when the sources match the last one.
            bool same = count == _lastCount;
            // Unity's Vector4 == allows a tiny epsilon, so moves smaller than that also count as
            // unchanged.
            for (int i = 0; same && i < count; i++) same = _discs[i] == _lastDiscs[i];
            if (same)
            {
                // The field still holds what the last pass wrote.
                Skipped++;
                return;
            }
            // Kept at least as long as _discs so the copy below fits.
            if (_lastDiscs.Length < _discs.Length)
                _lastDiscs = new Vector4[_discs.Length];
            // Recorded before drawing, so the next frame compares against this set.
            Array.Copy(_discs, _lastDiscs, count);
            _lastCount = count;

            if (count > _discBuffer.count)
            {
                // Grows to at least double the capacity: 512 slots with 600 sources gives 1024.
                int capacity = Mathf.Max(count, _discBuffer.count * 2);
                // The old GPU buffer is released before it is replaced, or its memory stays held.
                _discBuffer.Release();
                _discBuffer = new ComputeBuffer(capacity, 16);
            }

            _cmd.Clear();
            _cmd.SetRenderTarget(_field);
            // Every pass starts from black, so only the discs drawn now reveal anything.
            _cmd.ClearRenderTarget(false, true, Color.black);
            if (count > 0)
            {
                _discBuffer.SetData(_discs, 0, 0, count);
                // Rebound every pass, because the buffer object may just have been replaced.
                _discMaterial.SetBuffer("_PerimeterFogDiscs", _discBuffer);
                _cmd.DrawMeshInstancedProcedural(_quad, 0, _discMaterial, 0, count);
                var rp = new RenderParams(_discMaterial);
                DrawAudit.Note(in rp, _quad, 0, count, "offscreen", "fog discs");
            }
            Graphics.ExecuteCommandBuffer(_cmd);
            Passes++;
        }

        // ----- strategic blips -----

        private void InitBlips()
        {
            // A flat ring in the XZ plane on y=0, white so the per-instance colour
            // tints it. Two materials draw it, one culling each face.
            var verts = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            var colors = new System.Collections.Generic.List<Color>();
            var indices = new System.Collections.Generic.List<int>();
            // Runs to BlipSegments inclusive, so the last inner/outer pair repeats the first angle
            // and closes the ring: 13 pairs, 26 vertices.
            for (int s = 0; s <= BlipSegments; s++)
            {
                float theta = s * Mathf.PI * 2f / BlipSegments;
                verts.Add(new Vector3(Mathf.Cos(theta) * BlipInner, 0f, Mathf.Sin(theta) * BlipInner));
                verts.Add(new Vector3(Mathf.Cos(theta) * BlipOuter, 0f, Mathf.Sin(theta) * BlipOuter));
                normals.Add(Vector3.up);
                normals.Add(Vector3.up);
                colors.Add(Color.white);
                colors.Add(Color.white);
            }
            for (int i = 0; i < BlipSegments; i++)
            {
                int k = i * 2;
                // Two triangles per segment join pair k to pair k + 2.
                indices.Add(k); indices.Add(k + 2); indices.Add(k + 1);
                indices.Add(k + 1); indices.Add(k + 2); indices.Add(k + 3);
            }

            _blipMesh = new Mesh { name = "PerimeterBlip" };
            _blipMesh.SetVertices(verts);
            _blipMesh.SetNormals(normals);
            _blipMesh.SetColors(colors);
            _blipMesh.SetIndices(indices, MeshTopology.Triangles, 0, calculateBounds: true);
            // Replaces the computed bounds so the ring is never culled; instance positions come
            // from the buffer.
            _blipMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);

            var shader = EnvironmentState.LoadShader("Prop");
            _blipBack = MakeBlipMaterial(CullMode.Front, shader);
            _blipFront = MakeBlipMaterial(CullMode.Back, shader);

            // Each instance is 20 floats, or five float4 elements, so the buffer holds 4096 * 20 /
            // 4 = 20,480 elements.
            _blipBuffer = new ComputeBuffer(BlipCapacity * BlipFloats / 4, 16);
            _blipData = new float[BlipCapacity * BlipFloats];
            _blipProps = new MaterialPropertyBlock();
            _blipProps.SetBuffer("_PropInstances", _blipBuffer);
            _blipProps.SetInt("_PropBase", 0);
        }

        private void DrawBlips(EntityTable table, float dt)
        {
            // Built on the first call.
            if (_blipMesh == null)
                InitBlips();

            var terrain = EnvironmentState.Field;
            var tint = EnvironmentLighting.Lin(BlipColorHex);
            var vision = _mirror.Grid.Vision;
            var detection = _mirror.Grid.Detection;

            int n = 0;
            // With strategic icons on, no rings are built and n stays 0.
            if (!World.StrategicIcons)
            {
                // Units past BlipCapacity get no ring this frame.
                for (int i = 0; i < table.Count && n < BlipCapacity; i++)
                {
                    ref var e = ref table.Items[i];
                    if (e.Kind != EntityKind.Unit) continue;

                    // Clamped to the map, as CellIndex does.
                    int cx = Mathf.Clamp(Mathf.FloorToInt(e.X), 0, _size - 1);
                    int cy = Mathf.Clamp(Mathf.FloorToInt(e.Y), 0, _size - 1);
                    int cell = cy * _size + cx;
                    if (vision[cell] > 0) continue; // in sight: no blip
                    if (detection[cell] == 0) continue; // radar did not reveal it

                    // The ring height is the cell's ground height plus the lift, or just the lift
                    // when there is no terrain.
                    float gy = (terrain != null ? terrain.CellHeight(cx, cy) : 0f) + BlipLift;
                    int at = n * BlipFloats;
                    // Floats 0-11 are a 3x4 transform stored by rows: identity rotation, with
                    // translation (-X, gy, Y) in the fourth column. Floats 12-14 hold the tint,
                    // and the rest stay zero.
                    _blipData[at + 0] = 1f;
                    _blipData[at + 1] = 0f;
                    _blipData[at + 2] = 0f;
                    _blipData[at + 3] = -e.X;
                    _blipData[at + 4] = 0f;
                    _blipData[at + 5] = 1f;
                    _blipData[at + 6] = 0f;
                    _blipData[at + 7] = gy;
                    _blipData[at + 8] = 0f;
                    _blipData[at + 9] = 0f;
                    _blipData[at + 10] = 1f;
                    _blipData[at + 11] = e.Y;
                    _blipData[at + 12] = tint.x;
                    _blipData[at + 13] = tint.y;
                    _blipData[at + 14] = tint.z;
                    _blipData[at + 15] = 0f;
                    _blipData[at + 16] = 0f;
                    _blipData[at + 17] = 0f;
                    _blipData[at + 18] = 0f;
                    _blipData[at + 19] = 0f;
                    n++;
                }
            }

            Blips = n;
            // Returning early also stops the pulse clock, so the pulse resumes where it stopped.
            if (n == 0) return;

            _blipPulse += dt;
            // A cosine pulse goes from 0 to 1 and back once per second of accumulated time.
            // Opacity is 0.35 at t = 0 and 0.85 at t = 0.5.
            float pulse = (1f - Mathf.Cos(_blipPulse * Mathf.PI * 2f)) / 2f;
            _blipProps.SetFloat("_PropOpacity", BlipMinOpacity + (BlipMaxOpacity - BlipMinOpacity) * pulse);

            // Only the n instances filled this frame are uploaded.
            _blipBuffer.SetData(_blipData, 0, 0, n * BlipFloats);

            // Back faces first, then front faces, so both sides of the flat ring show.
            for (int p = 0; p < 2; p++)
            {
                var mat = p == 0 ? _blipBack : _blipFront;
                var rp = new RenderParams(mat)
                {
                    camera = World.Camera,
                    worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000f),
                    matProps = _blipProps,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false,
                };
                Graphics.RenderMeshPrimitives(rp, _blipMesh, 0, n);
                DrawAudit.Note(in rp, _blipMesh, 0, n, "primitives", "blips");
            }
        }

        private Material MakeBlipMaterial(CullMode cull, Shader shader)
        {
            var m = new Material(shader) { name = "PerimeterBlip" + cull };
            // Unlit and alpha-blended, culling the given face.
            m.SetFloat("_Cull", (float)cull);
            m.SetFloat("_Unlit", 1f);
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            // No depth writes, so the two passes of the same flat ring do not
            // occlude each other; they stay depth-tested against the scene.
            m.SetFloat("_ZWrite", 0f);
            // Queue Transparent + 2 orders the rings after objects in lower transparent queues.
            m.renderQueue = (int)RenderQueue.Transparent + 2;
            return m;
        }

        public void Shutdown()
        {
            // Unsubscribed so the static event no longer holds this system.
            GameSession.WorldResynced -= OnWorldResynced;
            _blipBuffer?.Release();
            if (_blipMesh != null) UnityEngine.Object.Destroy(_blipMesh);
            if (_blipBack != null) UnityEngine.Object.Destroy(_blipBack);
            if (_blipFront != null) UnityEngine.Object.Destroy(_blipFront);

            // With no fog running, every point reads as seen and none as detected.
            World.VisibleAt = (_, _) => true;
            World.DetectedAt = (_, _) => false;
            _mirror?.Clear();
            _cmd?.Release();
            _discBuffer?.Release();
            if (_field != null) _field.Release();
            if (_sheet != null) UnityEngine.Object.Destroy(_sheet);
            if (_sheetMesh != null) UnityEngine.Object.Destroy(_sheetMesh);
            if (_sheetMaterial != null) UnityEngine.Object.Destroy(_sheetMaterial);
            if (_discMaterial != null) UnityEngine.Object.Destroy(_discMaterial);
            if (_quad != null) UnityEngine.Object.Destroy(_quad);
        }
    }
}
